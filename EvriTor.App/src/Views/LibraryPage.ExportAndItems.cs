/*
 * Handles the library page's file actions (showing a clip in its folder, saving a copy through a
 * save picker, opening an exported file's folder), saving star ratings, and a scripted check of
 * the creator editor. It also defines two binding models. CaptionEdit wraps one editable caption
 * segment, and ClipListItem wraps a clip record with its decision, rating and file availability.
 * Both raise PropertyChanged for every dependent property when an input changes, so bound XAML
 * refreshes its labels, badges and visibilities. The async void handlers catch every exception and
 * pass its message to ShowError, so no exception escapes to the dispatcher.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Microsoft.UI.Xaml.Controls.Page, ITrimDraftPage
{
    /// <summary>
    /// Opens the clip's parent folder with the file preselected. A false launch result becomes an
    /// IOException so it reaches the same error display as a failed lookup. A missing selection
    /// also throws inside the try and is shown as an error.
    /// </summary>
    private async void OnReveal(object? sender, RoutedEventArgs e)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Selected!.FilePath);
            var options = new Windows.System.FolderLauncherOptions();
            options.ItemsToSelect.Add(file);
            var folder = await file.GetParentAsync();
            if (!await Windows.System.Launcher.LaunchFolderAsync(folder, options))
                throw new IOException("Couldn't open the clip folder.");
        }
        catch (Exception error) { ShowError(error.Message); }
    }

    /// <summary>
    /// Selected is captured once so the copy uses the clip chosen when the button was pressed. The
    /// button stays disabled until finally, which re-enables it only if the clip selected at that
    /// moment still has a file. This may be a different clip if the selection changed during the
    /// picker.
    /// </summary>
    private async void OnSaveCopy(object? sender, RoutedEventArgs e)
    {
        var clip = Selected;
        if (clip?.FilePath is null) return;
        SaveCopyButton.IsEnabled = false;
        try
        {
            var extension = Path.GetExtension(clip.FilePath);
            // The suggested name comes from the export naming rule with the original aspect ratio,
            // minus its extension, because the picker adds the extension from the single file type
            // choice.
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(Core.Clips.ExportNaming.FileName(clip, Core.Media.OutputAspectRatio.Original)),
                DefaultFileExtension = extension
            };
            picker.FileTypeChoices.Add("Video", new[] { extension });
            // A desktop WinUI picker must be given its owner window handle before it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker returns null and ends quietly; finally still restores the
            // button.
            if (file is null) return;

            await Core.Clips.ClipFiles.SaveCopyAsync(clip.FilePath, file.Path, clip.SourcePath);
            ShowSuccess("Copy saved.");
        }
        catch (Exception error) { ShowError(error.Message); }
        finally { SaveCopyButton.IsEnabled = File.Exists(Selected?.FilePath); }
    }

    /// <summary>
    /// This works like OnReveal but ignores the launch result, so a folder that fails to open shows
    /// no error.
    /// </summary>
    private async void OnShowExport(object? sender, RoutedEventArgs e)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(exportedPath!);
            var options = new Windows.System.FolderLauncherOptions();
            options.ItemsToSelect.Add(file);
            var folder = await file.GetParentAsync();
            await Windows.System.Launcher.LaunchFolderAsync(folder, options);
        }
        catch (Exception error) { ShowError(error.Message); }
    }

    /// <summary>
    /// The clip and user are read before the await. Without a selection or an account owner,
    /// nothing is saved. If the same clip is still selected afterwards, the full rating display is
    /// refreshed; otherwise only that clip's list row gets the new stars.
    /// </summary>
    private async Task SaveRatingAsync(int? stars)
    {
        var clip = Selected;
        var user = window.AccountOwner();
        if (clip is null || user is null) return;
        RatingStatus.Text = "Saving…";
        try
        {
            var state = await window.Ratings.SetAsync(user, clip.Id, stars);
            if (Selected?.Id == clip.Id) ShowRating(state);
            else Item(clip.Id)?.SetStars(state.Stars);
        }
        catch (Exception error) { ShowError("Couldn't save the rating: " + error.Message); }
    }

    internal async Task VerifyCreatorEditsAsync(string clipId)
    {
        // The check needs this clip selected, an edit history and a loaded trim timeline;
        // otherwise the editor commands would act on nothing.
        if (Selected?.Id != clipId || creatorHistory is null || !trimLoaded)
            throw new IOException("The creator editor didn't load the synthetic clip.");
        OnCreatorCommand(new(CreatorCommandKind.SelectTool, Tool: CreatorTool.CutAndSpeed));
        OnCreatorCommand(new(CreatorCommandKind.Split, Value: 2));
        OnCreatorCommand(new(CreatorCommandKind.Split, Value: 3));
        var parts = CurrentCreatorSegments();
        if (parts.Count != 3)
            throw new IOException("Splitting the real editor timeline didn't make three kept pieces.");

        // Deleting the middle piece leaves two kept pieces 4 seconds long.
        OnCreatorCommand(new(CreatorCommandKind.Delete, ItemId: parts[1].Id, Lane: CreatorLane.Video));
        // The last segment is looked up again after the delete, because the delete changes the
        // segment list.
        var ripple = CurrentCreatorSegments().Last().Id;
        // Playing the last piece at 2× shrinks the checked length to 3; undo must bring it back to
        // 4 and redo must make it 3 again.
        OnCreatorCommand(new(CreatorCommandKind.SetSpeed, ItemId: ripple, Value: 2));
        // Worked numbers: the kept pieces last 2 and 2 seconds, and the last at 2× lasts 1, so 2 +
        // 1 = 3.
        VerifyCreatorLength(3);
        OnCreatorCommand(new(CreatorCommandKind.Undo));
        VerifyCreatorLength(4);
        OnCreatorCommand(new(CreatorCommandKind.Redo));
        VerifyCreatorLength(3);
        OnCreatorCommand(new(CreatorCommandKind.Save));

        // Save runs asynchronously, so the preview is checked only after the page is no longer
        // working.
        await WaitForCreatorVerificationAsync(() => !Working, "Save didn't finish.");
        await VerifySavedCreatorPreviewAsync(clipId, 3);
    }
}

/// <summary>
/// Setters ignore unchanged values. Start and End also ignore NaN and infinities, and a change to
/// either also raises TimeLabel. Start is not checked against End.
/// </summary>
public sealed class CaptionEdit : System.ComponentModel.INotifyPropertyChanged
{
    private string text;
    private double start;
    private double end;
    public CaptionEdit(Core.Speech.CaptionSegment segment) { text = segment.Text; start = segment.Start; end = segment.End; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null value is stored as an empty string.
    /// </summary>
    public string Text { get => text; set { if (text == value) return; text = value ?? ""; Raise(nameof(Text)); } }
    public double Start { get => start; set { if (!double.IsFinite(value) || start == value) return; start = value; Raise(nameof(Start)); Raise(nameof(TimeLabel)); } }
    public double End { get => end; set { if (!double.IsFinite(value) || end == value) return; end = value; Raise(nameof(End)); Raise(nameof(TimeLabel)); } }
    /// <summary>
    /// Negative times are shown as zero, and the format truncates to tenths: for example, 75.25
    /// seconds shows as 01:15.2.
    /// </summary>
    public string TimeLabel => $"{TimeSpan.FromSeconds(Math.Max(0, Start)):mm\\:ss\\.f} – {TimeSpan.FromSeconds(Math.Max(0, End)):mm\\:ss\\.f}";
    public Core.Speech.CaptionSegment Segment => new(Start, End, Text);
    private void Raise(string name) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Update replaces all four inputs at once and raises each derived display property. Thumbnail is
/// set separately and raises on every assignment, even when the value is the same.
/// </summary>
public sealed class ClipListItem : System.ComponentModel.INotifyPropertyChanged
{
    private static readonly Microsoft.UI.Xaml.Media.Brush KeepBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 125, 50));
    private static readonly Microsoft.UI.Xaml.Media.Brush CutBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 178, 59, 59));
    private static readonly Microsoft.UI.Xaml.Media.Brush MissingBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 138, 109, 0));
    private Microsoft.UI.Xaml.Media.ImageSource? thumbnail;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public ClipListItem(Core.Clips.ClipRecord clip, string decision, int? stars, bool available) { Clip = clip; Decision = decision; Stars = stars; FileAvailable = available; }
    public Core.Clips.ClipRecord Clip { get; private set; }
    public string Decision { get; private set; }
    public int? Stars { get; private set; }
    public bool FileAvailable { get; private set; }
    public string Id => Clip.Id;
    public string Title => Clip.Title;
    /// <summary>
    /// For a ready clip whose file is gone, the clip's own detail is replaced by a missing-file
    /// note and the trigger label.
    /// </summary>
    public string Detail => Clip.Status == "ready" && !FileAvailable ? "File missing · " + Core.Clips.ClipTriggers.Label(Clip.Trigger) : Clip.Detail;
    /// <summary>
    /// Priority: a Keep or Cut decision wins, then Missing for a ready clip without a file, then
    /// Failed, else no badge.
    /// </summary>
    public string Badge => Decision is "Keep" or "Cut" ? Decision : Clip.Status == "ready" && !FileAvailable ? "Missing" : Clip.Status == "failed" ? "Failed" : "";
    /// <summary>
    /// Every badge that is not Keep or Cut, including Failed, uses the amber brush.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush BadgeBackground => Decision == "Keep" ? KeepBrush : Decision == "Cut" ? CutBrush : MissingBrush;
    public Microsoft.UI.Xaml.Visibility BadgeVisibility => Badge.Length > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public string StarsText => Core.Clips.ClipLibraryView.StarsText(Stars);
    /// <summary>
    /// Null or zero stars hide the star text.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility StarsVisibility => Stars is > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Media.ImageSource? Thumbnail { get => thumbnail; set { thumbnail = value; Raise(nameof(Thumbnail)); } }
    public Core.Clips.ClipListEntry Entry => new(Clip, Decision, Stars, FileAvailable);

    public void Update(Core.Clips.ClipRecord clip, string decision, int? stars, bool available)
    {
        Clip = clip; Decision = decision; Stars = stars; FileAvailable = available;
        foreach (string name in new[] { nameof(Title), nameof(Detail), nameof(Badge), nameof(BadgeBackground), nameof(BadgeVisibility), nameof(StarsText), nameof(StarsVisibility) }) Raise(name);
    }
    public void SetDecision(string decision) => Update(Clip, decision, Stars, FileAvailable);
    /// <summary>
    /// Unlike SetDecision, this raises nothing when the rating is unchanged.
    /// </summary>
    public void SetStars(int? stars) { if (Stars != stars) Update(Clip, Decision, stars, FileAvailable); }
    public override string ToString() => Title;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new(name));
}
