/*
 * Keeps the library page's clip browser in step with the clip store, sizes the browser and editor
 * for the window, and routes keyboard shortcuts. Reload syncs the allItems cache with stored
 * clips, decisions and ratings, then calls ApplyView. ApplyView filters and sorts into
 * visibleItems by moving existing entries, restores the primary and extra selection, and loads the
 * detail pane when the primary clip changes. suppressSelection is raised around programmatic
 * changes to the search text, filter index, list contents and selection, so the change handlers
 * don't run ApplyView again. Key handling tries editor Ctrl chords, then editor Delete, then
 * preview playback keys, then browser-wide keys.
 */
using EvriTor.Core.Clips;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Media.Playback;
using Windows.System;
using Windows.UI.Core;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage
{
    /// <summary>
    /// Raw key codes for the comma and period keys, which drive frame stepping in both players.
    /// </summary>
    private const VirtualKey CommaKey = (VirtualKey)188;
    private const VirtualKey PeriodKey = (VirtualKey)190;

    /// <summary>
    /// Lays the page out in one of three modes. In focus mode the editor spans both columns and the
    /// browser is hidden. Narrow mode (under 820 wide) stacks the browser above the editor. Wide
    /// mode puts a 320-wide browser column beside a star-sized editor column.
    /// </summary>
    private void UpdateEditorFocusLayout(double width, double height)
    {
        // There is nothing to arrange until these named elements exist.
        if (LibraryWorkspace is null || EditorFocusButton is null || ClipDetailCard is null)
        {
            return;
        }

        var canFocus = CanFocusEditor;
        // Focus mode needs both CanFocusEditor and the saved preference; when the editor can't be
        // focused, the preference is ignored.
        var focus = canFocus && window.Settings.EditorFocusPreferred;
        var narrow = width < 820;
        window.ApplyLibraryEditorFocus(this, focus, loadedClipId);
        EditorFocusButton.Visibility = canFocus ? Visibility.Visible : Visibility.Collapsed;
        EditorFocusButton.Content = focus ? "Exit focus" : "Focus editor";
        ClipBrowser.Visibility = focus ? Visibility.Collapsed : Visibility.Visible;
        LibraryIntro.Visibility = !focus && loadedClipId is null ? Visibility.Visible : Visibility.Collapsed;
        // The card's own corner radius is captured on the first pass, so leaving focus mode
        // restores it; ??= stops later passes from recording the focus radius of 14 instead.
        cardRadiusDefault ??= ClipDetailCard.CornerRadius;
        ClipDetailCard.CornerRadius = focus ? new CornerRadius(14) : cardRadiusDefault.Value;
        Workspace.RowSpacing = focus ? 0 : 16;
        Workspace.Margin = focus ? new Thickness(20, 16, 20, 16) : new Thickness(0);
        // In focus or narrow mode the browser column takes all the width and column 1 shrinks to
        // zero; otherwise the browser is fixed at 320 and the editor fills the rest.
        ClipBrowserColumn.Width = focus || narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(320);
        LibraryWorkspace.ColumnSpacing = focus || narrow ? 0 : 20;
        LibraryWorkspace.RowSpacing = focus ? 0 : 16;
        LibraryWorkspace.ColumnDefinitions[1].Width = focus || narrow
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        // In narrow mode the browser row sizes to content and the editor gets row 1. In the other
        // modes the editor sits in row 0 next to or over the browser, so row 1 collapses.
        ClipBrowserRow.Height = !focus && narrow ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        ClipDetailRow.Height = !focus && narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The compact browser moves the filters into row 0 beside the search box, in a 1.55-star
        // column, and drops their own row and the footer.
        var compactBrowser = !focus && narrow;
        BrowserCompactColumn.Width = compactBrowser
            ? new GridLength(1.55, GridUnitType.Star)
            : new GridLength(0);
        BrowserFiltersRow.Height = compactBrowser
            ? new GridLength(0)
            : GridLength.Auto;
        Grid.SetRow(BrowserFilters, compactBrowser ? 0 : 1);
        Grid.SetColumn(BrowserFilters, compactBrowser ? 1 : 0);
        Grid.SetColumnSpan(BrowserFilters, compactBrowser ? 1 : 2);
        SearchBox.Margin = compactBrowser ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        // The compact browser is capped at a fifth of the height, clamped to 100–132: height 600
        // gives 120, 400 gives 100 and 900 gives 132.
        ClipBrowser.MaxHeight = compactBrowser ? Math.Clamp(height * 0.2, 100, 132) : double.PositiveInfinity;
        ClipBrowser.RowSpacing = compactBrowser ? 4 : 8;
        BrowserFooter.Visibility = compactBrowser ? Visibility.Collapsed : Visibility.Visible;
        ClipList.MaxHeight = double.PositiveInfinity;
        ShortcutHint.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        // Card placement: focus puts it at column 0 spanning 2 in row 0, narrow at column 0 in row
        // 1, and wide at column 1 in row 0.
        Grid.SetColumn(ClipDetailCard, focus || narrow ? 0 : 1);
        Grid.SetColumnSpan(ClipDetailCard, focus ? 2 : 1);
        Grid.SetRow(ClipDetailCard, !focus && narrow ? 1 : 0);
        ApplyEditorMetrics();
    }

    /// <summary>
    /// Runs on the preview (tunnelling) key event, so shortcuts are seen before the focused control
    /// handles the key. Each handled branch sets Handled and returns; keys it doesn't use stay
    /// unhandled.
    /// </summary>
    private void OnPagePreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Shortcuts stay off when the key is already handled, when the page isn't shown, or when
        // the workspace is hidden because the library is empty.
        if (args.Handled || !visible || LibraryWorkspace.Visibility != Visibility.Visible)
        {
            return;
        }

        var focused = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        // Keys that type text, drive an open dropdown or go to a full-window player are left to
        // that control.
        var editable = focused is TextBox or PasswordBox or RichEditBox or AutoSuggestBox
            || (focused is ComboBox { IsDropDownOpen: true })
            || Preview.IsFullWindow
            || CreatorRenderedVideo.IsFullWindow;
        if (editable)
        {
            return;
        }

        var control = Down(VirtualKey.Control);
        // Any chord with Alt down is ignored, including Ctrl+Alt.
        if (Down(VirtualKey.Menu)) return;
        if (control)
        {
            // Editor chords apply only when focus is inside the creator panel, nothing is running,
            // and the tool isn't Trim.
            if (!Working && creatorTool != CreatorTool.Trim && CreatorPanel.OwnsElement(focused))
            {
                if (args.Key == VirtualKey.B && creatorTool == CreatorTool.CutAndSpeed)
                {
                    OnCreatorCommand(new CreatorWorkspaceCommand(CreatorCommandKind.Split));
                    args.Handled = true;
                    return;
                }
                if (args.Key is VirtualKey.Y or VirtualKey.Z)
                {
                    // Ctrl+Y and Ctrl+Shift+Z both redo; plain Ctrl+Z undoes.
                    OnCreatorCommand(new CreatorWorkspaceCommand(args.Key == VirtualKey.Y || Down(VirtualKey.Shift)
                        ? CreatorCommandKind.Redo
                        : CreatorCommandKind.Undo));
                    args.Handled = true;
                    return;
                }
            }
            if (args.Key == VirtualKey.E && !Working && Selected is not null)
            {
                // The export task is started without awaiting, so the key handler returns at once.
                _ = ExportCurrentAsync();
                args.Handled = true;
            }
            // Ctrl+A selects all clips only while focus is in the clip list, so elsewhere the key
            // keeps its usual meaning.
            if (args.Key == VirtualKey.A && Inside(focused, ClipList))
            {
                OnSelectAll(this, new RoutedEventArgs());
                args.Handled = true;
            }
            // Ctrl chords that matched nothing return unhandled rather than falling into the
            // plain-key switch.
            return;
        }

        var targets = SelectedClipItems;
        // While the editor has focus, Delete edits the selected range/keyframe/
        // marker instead of deleting the clip. The browser keeps clip Delete.
        if (!Working && args.Key == VirtualKey.Delete && creatorTool != CreatorTool.Trim
            && CreatorPanel.OwnsElement(focused)
            && creatorSelection is { } selectedId && creatorSelectedLane is { } selectedLane)
        {
            // The delete names the selected item and its lane, both taken from the pattern match
            // above, so it runs only when both are set.
            OnCreatorCommand(new CreatorWorkspaceCommand(
                CreatorCommandKind.Delete,
                selectedId,
                Lane: selectedLane));
            args.Handled = true;
            return;
        }

        // While the creator preview is active, these keys drive its player instead of the clip
        // viewer.
        if (CreatorPreviewActive && creatorPreviewPlayer is { } playback
            && args.Key is VirtualKey.Space or VirtualKey.J or VirtualKey.L or CommaKey or PeriodKey)
        {
            // Space on a focused button, toggle, rating or slider is left to activate that
            // control.
            if (args.Key == VirtualKey.Space
                && (focused is ButtonBase or ToggleSwitch or RatingControl or Slider))
                return;
            if (args.Key == VirtualKey.Space)
            {
                if (playback.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
                    playback.Pause();
                else playback.Play();
            }
            else if (args.Key is VirtualKey.J or VirtualKey.L)
                SeekCreator(creatorPlayhead + (args.Key == VirtualKey.J ? -5 : 5));
            else
            {
                // Playback is paused before a frame step; comma steps back, period steps forward.
                playback.Pause();
                if (args.Key == CommaKey)
                    playback.StepBackwardOneFrame();
                else playback.StepForwardOneFrame();
            }
            args.Handled = true;
            return;
        }

        switch (args.Key)
        {
            // The star count is the key's offset from Number0, so Number3 gives 3. An early return
            // here leaves the key unhandled.
            case >= VirtualKey.Number1 and <= VirtualKey.Number5:
                if (Working || targets.Count == 0) return;
                RateAsync(targets, (int)(args.Key - VirtualKey.Number0));
                break;
            case >= VirtualKey.NumberPad1 and <= VirtualKey.NumberPad5:
                if (Working || targets.Count == 0) return;
                RateAsync(targets, (int)(args.Key - VirtualKey.NumberPad0));
                break;
            case VirtualKey.Number0 or VirtualKey.NumberPad0:
                if (Working || targets.Count == 0) return;
                // 0 clears the rating by passing null.
                RateAsync(targets, null);
                break;
            case VirtualKey.K:
                if (Working) return;
                // With no selection, SetDecision's loop does nothing. TryRun turns a store failure
                // into an error message.
                TryRun(() => SetDecision(targets, "Keep"));
                break;
            case VirtualKey.X:
                if (Working) return;
                TryRun(() => SetDecision(targets, "Cut"));
                break;
            case VirtualKey.U:
                if (Working) return;
                TryRun(() => SetDecision(targets, "Unreviewed"));
                break;
            case VirtualKey.I:
                MarkBoundary(start: true);
                break;
            case VirtualKey.O:
                MarkBoundary(start: false);
                break;
            case VirtualKey.J:
                // Without the creator preview, J, L, comma and period act on the clip viewer.
                viewer.Seek(-5);
                break;
            case VirtualKey.L:
                viewer.Seek(5);
                break;
            case CommaKey:
                viewer.StepFrame(false);
                break;
            case PeriodKey:
                viewer.StepFrame(true);
                break;
            case VirtualKey.Space:
                // Space doesn't toggle playback on button-like controls, or when no player is
                // loaded.
                if (focused is ButtonBase or ToggleSwitch or RatingControl or Slider || player is null)
                    return;
                viewer.TogglePlayback();
                break;
            case VirtualKey.F2:
                if (Selected is null || Working) return;
                // F2 puts keyboard focus in the name box with its text selected for renaming.
                NameBox.Focus(FocusState.Keyboard);
                NameBox.SelectAll();
                break;
            case VirtualKey.Delete:
                // Delete removes clips only while focus is in the clip list. One clip goes through
                // OnDelete; several go to a confirmation that takes their clips.
                if (Working || targets.Count == 0 || !Inside(focused, ClipList)) return;
                if (targets.Count == 1)
                    OnDelete(this, new RoutedEventArgs());
                else _ = ConfirmDeleteAsync(targets.Select(item => item.Clip).ToList());
                break;
            default:
                return;
        }

        // Every matched case that didn't return early reaches this point and claims the key.
        args.Handled = true;
    }

    /// <summary>
    /// Reads the key's state at the moment of the event, for modifier checks.
    /// </summary>
    private static bool Down(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Walks visual parents from node to the root. It is true when container is node itself or one
    /// of its ancestors, and false for a null node.
    /// </summary>
    private static bool Inside(DependencyObject? node, DependencyObject container)
    {
        for (; node is not null; node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, container))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The filter ComboBox's selection as the library filter.</summary>
    private ClipFilter Filter => (ClipFilter)Math.Clamp(FilterBox.SelectedIndex, 0, 5);

    /// <summary>The sort ComboBox's selection as the library sort.</summary>
    private ClipSort Sort => (ClipSort)Math.Clamp(SortBox.SelectedIndex, 0, 5);

    /// <summary>
    /// Returns null when the id isn't in the cache.
    /// </summary>
    private ClipListItem? Item(string id)
        => allItems.GetValueOrDefault(id);

    /// <summary>
    /// A copied list, so later changes to the selection don't alter what callers enumerate.
    /// </summary>
    private List<ClipListItem> SelectedClipItems => ClipList.SelectedItems.OfType<ClipListItem>().ToList();

    /// <summary>
    /// Updates cached items in place, adds new ones and drops missing ones. It then switches the
    /// empty state, applies any pending requested clip, rebuilds the view and queues thumbnails.
    /// Any exception is shown as an error message.
    /// </summary>
    private void Reload(bool forceDetail = false)
    {
        // Whole-library refresh must not wipe in-flight trim edits.
        if (HasUnsavedTrim)
        {
            return;
        }

        try
        {
            var records = window.Clips.List();
            var decisions = window.Clips.Decisions();
            var owner = window.AccountOwner();
            var present = new HashSet<string>();
            foreach (var record in records)
            {
                present.Add(record.Id);
                // Ratings are read only when there is an account owner; otherwise stars stay null.
                var stars = owner is null ? null : window.Ratings.Get(owner, record.Id).Stars;
                // A clip is playable only when its status is "ready" and its file exists on disk.
                var playable = record.Status == "ready" && File.Exists(record.FilePath);
                if (allItems.TryGetValue(record.Id, out var item))
                {
                    // A new file path invalidates the cached thumbnail, and clearing the requested
                    // mark lets it be fetched again.
                    if (item.Clip.FilePath != record.FilePath)
                    {
                        item.Thumbnail = null;
                        thumbnailsRequested.Remove(record.Id);
                    }
                    // Clips with no stored decision count as "Unreviewed".
                    item.Update(record, decisions.GetValueOrDefault(record.Id, "Unreviewed"), stars, playable);
                }
                else allItems[record.Id] = new ClipListItem(record, decisions.GetValueOrDefault(record.Id, "Unreviewed"), stars, playable);
            }

            // Drop clips that are no longer in the library.
            foreach (var id in allItems.Keys.Where(id => !present.Contains(id)).ToList())
            {
                allItems.Remove(id);
                thumbnailsRequested.Remove(id);
            }

            var hasClips = allItems.Count > 0;
            EmptyState.Visibility = LibraryEmptyCard.Visibility = hasClips ? Visibility.Collapsed : Visibility.Visible;
            LibraryWorkspace.Visibility = hasClips ? Visibility.Visible : Visibility.Collapsed;

            // The requested id is used once and then cleared.
            var selectId = requestedClipId;
            requestedClipId = null;

            // If the just-requested clip is filtered out, reset to All first so
            // the caller sees it selected instead of an empty detail pane.
            if (selectId is not null
                && allItems.TryGetValue(selectId, out var requested)
                && !ClipLibraryView.Apply(new[] { requested.Entry }, SearchBox.Text, Filter, Sort).Any())
            {
                // The search box and filter are reset under suppression so their change handlers
                // don't rebuild the view; ApplyView below runs once with the requested id.
                suppressSelection = true;
                try { SearchBox.Text = ""; FilterBox.SelectedIndex = 0; }
                finally { suppressSelection = false; }
            }

            ApplyView(selectId, forceDetail);
            QueueThumbnails();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Builds the filtered, sorted list and reconciles it into visibleItems, then restores the
    /// selection. A clip with unsaved trim stays listed first even if the filter would hide it.
    /// </summary>
    private void ApplyView(string? selectId = null, bool forceDetail = false)
    {
        var entries = ClipLibraryView.Apply(allItems.Values.Select(item => item.Entry), SearchBox.Text, Filter, Sort);
        var visible = entries.Select(entry => allItems[entry.Clip.Id]).ToList();
        if (HasUnsavedTrim && activeTrimClip is not null)
        {
            var editing = Item(activeTrimClip.Id);
            if (editing is not null && !visible.Contains(editing))
            {
                visible.Insert(0, editing);
            }
        }
        // The primary clip is the requested id, else the current selection, else the loaded clip.
        // previousIndex records where it sat, so a neighbour can take its place if it drops out.
        var primary = selectId ?? Selected?.Id ?? loadedClipId;
        var previousIndex = primary is null ? -1 : visibleItems.ToList().FindIndex(item => item.Id == primary);
        // These are the extra selected clips besides the primary, kept if they remain visible.
        var selected = SelectedClipItems.Where(item => item.Id != primary).ToList();

        if (!visibleItems.SequenceEqual(visible))
        {
            // Keep existing tile containers when sort or filter changes. Replacing
            // the whole ItemsSource tears down the item presenter and makes WinUI
            // log that a large number of unloaded items became referenced.
            suppressSelection = true;
            try
            {
                // Reordering in place: with [A,B,C] and a target of [C,A], index 0 moves C from 2
                // to give [C,A,B]; A is already at 1; the trim loop then drops B. Items not in the
                // target drift to the end and are removed.
                for (var index = 0; index < visible.Count; index++)
                {
                    var existing = visibleItems.IndexOf(visible[index]);
                    if (existing != index)
                    {
                        if (existing >= 0)
                        {
                            visibleItems.Move(existing, index);
                        }
                        else
                        {
                            visibleItems.Insert(index, visible[index]);
                        }
                    }
                }
                while (visibleItems.Count > visible.Count)
                {
                    visibleItems.RemoveAt(visibleItems.Count - 1);
                }
            }
            finally
            {
                suppressSelection = false;
            }
        }

        // When the primary is gone, the item at its old index takes over, clamped to the new
        // length: index 4 in a list of 3 selects visible[2]. Without an old index, the first item
        // is used.
        var primarySelection = visible.FirstOrDefault(item => item.Id == primary)
            ?? (previousIndex >= 0 && visible.Count > 0
                ? visible[Math.Clamp(previousIndex, 0, visible.Count - 1)]
                : visible.FirstOrDefault());
        suppressSelection = true;
        try
        {
            // The selection is rebuilt only when the primary or the count differs, so an unchanged
            // view leaves it alone. The primary is added first, then the extras that are still
            // visible.
            if (!ReferenceEquals(ClipList.SelectedItem, primarySelection)
                || ClipList.SelectedItems.Count != 1 + selected.Count(visible.Contains))
            {
                ClipList.SelectedItems.Clear();
                if (primarySelection is not null)
                {
                    ClipList.SelectedItems.Add(primarySelection);
                }
                foreach (var item in selected.Where(visible.Contains))
                {
                    ClipList.SelectedItems.Add(item);
                }
            }
        }
        finally
        {
            suppressSelection = false;
        }

        // The detail pane reloads when forced or when the primary differs from the loaded clip,
        // including when nothing is selected but a clip is loaded.
        if (forceDetail || primarySelection?.Id != loadedClipId)
        {
            LoadDetail();
        }
        UpdateBulkBar();
        // All 12 shown gives "12 clips"; 5 of 12 gives "Showing 5 of 12 clips".
        ListStatus.Text = visible.Count == allItems.Count
            ? allItems.Count == 1 ? "1 clip" : $"{allItems.Count} clips"
            : $"Showing {visible.Count} of {allItems.Count} clips";
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs args)
    {
        if (suppressSelection || !visible) return;
        ApplyView();
    }

    private void OnViewOptionsChanged(object sender, SelectionChangedEventArgs args)
    {
        // The null check skips events that arrive while ClipList is not yet assigned.
        if (suppressSelection || !visible || ClipList is null) return;
        ApplyView();
    }

    private void UpdateBulkBar()
    {
        var selected = ClipList.SelectedItems.Count;
        BulkBar.Visibility = selected > 1 ? Visibility.Visible : Visibility.Collapsed;
        // The count text names the selected clip's title, or "the first" when there is none.
        BulkCount.Text = $"{selected} clips selected · the editor shows {Selected?.Title ?? "the first"}";
    }

    private void OnSelectAll(object sender, RoutedEventArgs args)
    {
        // The current primary stays first, or the first visible clip if none is selected; every
        // other visible item is added after it.
        var primary = SelectedItem ?? visibleItems.FirstOrDefault();
        suppressSelection = true;
        try
        {
            ClipList.SelectedItems.Clear();
            if (primary is not null)
            {
                ClipList.SelectedItems.Add(primary);
            }
            foreach (var item in visibleItems.Where(item => !ReferenceEquals(item, primary)))
            {
                ClipList.SelectedItems.Add(item);
            }
        }
        finally { suppressSelection = false; }

        if (primary?.Id != loadedClipId)
        {
            LoadDetail();
        }
        UpdateBulkBar();
    }

    /// <summary>
    /// Only clips with status "ready" change. Each decision is saved to the store, then the item is
    /// updated. If the store throws partway, clips already changed stay changed.
    /// </summary>
    private void SetDecision(IEnumerable<ClipListItem> targets, string decision)
    {
        var changed = 0;
        foreach (var item in targets.Where(item => item.Clip.Status == "ready"))
        {
            window.Clips.SetDecision(item.Id, decision);
            item.SetDecision(decision);
            changed++;
            if (item.Id == loadedClipId && SelectedDecision != decision)
            {
                // loadingDetail is raised while the loaded clip's decision box is synced: Keep is
                // index 1, Cut is 2, anything else 0.
                loadingDetail = true;
                try { DecisionBox.SelectedIndex = decision == "Keep" ? 1 : decision == "Cut" ? 2 : 0; }
                finally { loadingDetail = false; }
            }
        }
        // A success message appears only when more than one clip changed.
        if (changed > 1) ShowSuccess($"Marked {changed} clips as {decision}.");
        // Under any filter other than All, a new decision can move clips in or out of the view, so
        // it is rebuilt.
        if (Filter != ClipFilter.All) ApplyView();
    }

    private void OnBulkKeep(object sender, RoutedEventArgs args) => TryRun(() => SetDecision(SelectedClipItems, "Keep"));

    private void OnBulkCut(object sender, RoutedEventArgs args) => TryRun(() => SetDecision(SelectedClipItems, "Cut"));

    /// <summary>
    /// Runs the action and shows any exception's message instead of letting it propagate.
    /// </summary>
    private void TryRun(Action action)
    {
        try { action(); }
        catch (Exception ex) { ShowError(ex.Message); }
    }
}
