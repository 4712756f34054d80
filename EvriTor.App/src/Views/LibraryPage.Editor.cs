/*
 * Lays out the editor shell responsively and keeps inspector sections, media metadata and the
 * focus preference in step with the current tool and stage visibility. OnEditorShellLoaded
 * registers the creator panel host and callbacks once, guarded by editorHostWired.
 * ApplyEditorMetrics recomputes column widths, timeline height, field widths and header placement
 * from the shell's actual size, running on load, on resize and whenever the viewer card's
 * visibility changes.
 */
using EvriTor.Core;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage
{
    private void OnEditorShellLoaded(object sender, RoutedEventArgs args)
    {
        // Loaded can be raised more than once, and the flag keeps the host, callbacks and click
        // handlers from being registered twice.
        if (!editorHostWired)
        {
            editorHostWired = true;
            CreatorPanel.RegisterHost(
                EditorToolRailSlot, EditorUndoButton, EditorRedoButton, EditorSaveButton,
                EditorInspectorSlot);
            ViewerCard.RegisterPropertyChangedCallback(VisibilityProperty,
                (_, _) => ApplyEditorMetrics());
            // Each of these commands closes the overflow flyout when clicked.
            foreach (var button in new[]
            {
                ExportAsButton, SaveRangeButton, RevealButton, SaveCopyButton, DeleteButton
            })
                button.Click += (_, _) => EditorMoreFlyout.Hide();
        }
        ApplyEditorMetrics();
    }
    private void OnEditorShellSizeChanged(object sender, SizeChangedEventArgs args)
    {
        ApplyEditorMetrics();
    }
    private void ApplyEditorMetrics()
    {
        if (EditorShell is null) return;
        var width = EditorShell.ActualWidth;
        var height = EditorShell.ActualHeight;
        // Returns before layout has produced a real size.
        if (width <= 0 || height <= 0) return;
        var stageSelected = ViewerCard.Visibility == Visibility.Visible;
        var narrow = width < 1100;
        // Inspector width steps with shell width: below 900 it is 240, below 1100 it is 280,
        // otherwise 330.
        var inspectorWidth = width < 900 ? 240 : narrow ? 280 : 330;
        var veryShortNarrow = height < 300 && width < 750;
        var headerStacked = width < 820 && !veryShortNarrow;
        // Stage minimum is the width left after the inspector and 68 px, clamped to 144–240; width
        // 1000 with a 280 inspector gives 652, capped at 240, and width 450 gives 142, raised to
        // 144.
        EditorStageColumn.MinWidth = stageSelected
            ? Math.Min(240, Math.Max(144, width - inspectorWidth - 68))
            : 0;
        EditorStageColumn.Width = stageSelected
            ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // With the stage hidden, the stage column collapses to zero and the inspector takes the
        // full width.
        EditorInspectorColumn.Width = stageSelected
            ? new GridLength(inspectorWidth) : new GridLength(1, GridUnitType.Star);
        // Below 420 high, the timeline gets 26% of the height clamped to 44–110 (300 gives 78);
        // otherwise it gets 42% of the height minus 110, at least 140 (800 gives about 290).
        EditorTimelineArea.MaxHeight = height < 420
            ? Math.Clamp(height * .26, 44, 110) : Math.Max(140, (height - 110) * .42);
        // The review row shows only for clips whose status is ready and not on a very short,
        // narrow shell.
        ReviewRow.Visibility = veryShortNarrow || Selected?.Status != "ready"
            ? Visibility.Collapsed : Visibility.Visible;
        NameBox.Width = width < 620 ? 120 : narrow ? 160 : 240;
        // On a very short, narrow shell the name box takes the width minus 376, clamped to
        // 104–136.
        if (veryShortNarrow) NameBox.Width = Math.Min(136, Math.Max(104, width - 376));
        // When stacked, the header actions move to the second row and span both columns.
        Grid.SetRow(EditorHeaderActions, headerStacked ? 1 : 0);
        Grid.SetColumn(EditorHeaderActions, headerStacked ? 0 : 1);
        Grid.SetColumnSpan(EditorHeaderActions, headerStacked ? 2 : 1);
        EditorHeaderActions.HorizontalAlignment = HorizontalAlignment.Right;
        if (CreatorPanel.IsHostRegistered)
            CreatorPanel.ApplyRailMetrics(height < 700);
    }
    private void RefreshEditorInspectorSections()
    {
        if (EditorInspectorTitle is null || ViewerCard is null) return;
        var stageSelected = ViewerCard.Visibility == Visibility.Visible;
        EditorInspectorTitle.Visibility = stageSelected ? Visibility.Visible : Visibility.Collapsed;
        EditorInspectorTitle.Text = creatorTool == CreatorTool.CutAndSpeed
            ? "Cut & speed" : creatorTool.ToString();
        PreciseTiming.Visibility = ReviewButton.Visibility =
            stageSelected && creatorTool == CreatorTool.CutAndSpeed
                ? Visibility.Visible : Visibility.Collapsed;
        CaptionsSection.Visibility = stageSelected && creatorTool == CreatorTool.Captions
            ? Visibility.Visible : Visibility.Collapsed;
        EditorLayoutOptions.Visibility = stageSelected && creatorTool is
            CreatorTool.CutAndSpeed or CreatorTool.Layout
                ? Visibility.Visible : Visibility.Collapsed;
        // Trim controls stay hidden while a rendered preview is active, even under Cut & speed.
        TrimControls.Visibility = stageSelected &&
            creatorTool == CreatorTool.CutAndSpeed && !CreatorPreviewActive
                ? Visibility.Visible : Visibility.Collapsed;
        // With the stage hidden, the panel's inspector slot is emptied.
        if (CreatorPanel.IsHostRegistered && !stageSelected)
            CreatorPanel.SetInspector(null);
    }
    private void RefreshEditorMediaMetadata()
    {
        if (EditorMediaMetadata is null || Selected is not { } clip) return;
        var session = player?.PlaybackSession;
        var dimensions = session is { NaturalVideoWidth: > 0, NaturalVideoHeight: > 0 }
            ? $"{session.NaturalVideoWidth} × {session.NaturalVideoHeight} · " : string.Empty;
        // Cut & speed reports the trim range when trim is loaded, otherwise the clip's duration;
        // other tools report the edited timeline's total.
        var duration = creatorTool == CreatorTool.CutAndSpeed
            ? trimLoaded ? Timeline.Session.Range.Length : clip.Duration
            : EditTimeline.Duration(CurrentCreatorSegments());
        // A non-finite duration shows as zero, and values are clamped to 0–86400 s before
        // formatting.
        var seconds = TimeSpan.FromSeconds(Math.Clamp(double.IsFinite(duration) ? duration : 0, 0, 86400));
        EditorMediaMetadata.Text = "Clip · " + dimensions + seconds.ToString(@"mm\:ss");
    }
    private async void OnEditorFocusToggle(object sender, RoutedEventArgs args)
    {
        // The pending flag blocks a second toggle until the settings save has finished.
        if (editorFocusChangePending || !CanFocusEditor) return;
        editorFocusChangePending = true;
        try
        {
            await window.UpdateSettingsAsync(settings =>
                settings with { EditorFocusPreferred = !settings.EditorFocusPreferred });
        }
        catch (Exception error)
        {
            if (visible) ShowError("Couldn't save editor focus. " + error.Message);
        }
        finally
        {
            editorFocusChangePending = false;
            // Relayout runs after the save whether it succeeded or failed, while the page is
            // visible.
            if (visible) UpdateEditorFocusLayout(Workspace.ActualWidth, Workspace.ActualHeight);
        }
    }
    /// <summary>
    /// Focus mode requires a loaded clip and a visible stage.
    /// </summary>
    private bool CanFocusEditor => loadedClipId is not null && ViewerCard.Visibility == Visibility.Visible;
    internal void SyncEditorFocusLayout()
        => UpdateEditorFocusLayout(Workspace.ActualWidth, Workspace.ActualHeight);
}
