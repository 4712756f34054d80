/*
 * Handles file actions for the Library page: confirming and deleting clips, exporting the selected
 * clip to a path the user picks, relinking a clip to a video picked on disk, and opening the
 * export folder. It also fills in clip thumbnails in the background. Most handlers do nothing when
 * no clip is selected or Working is set. The picker and folder handlers catch exceptions and pass
 * their messages to ShowError. Thumbnail loading and OnLocate share the thumbnailsRequested set:
 * the loader adds an id once it tries that clip, and relinking removes the id and clears the image
 * so a later pass can render the new file.
 */
using System.Collections.Immutable;
using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage
{
    private bool IsIdle() => !Working;
    /// <summary>
    /// Null gives "unrated" and 1 gives "1 star". Any other value takes the plural branch, so 0
    /// gives "0 stars" and 3 gives "3 stars".
    /// </summary>
    internal static string Stars(int? value) => value is 1 ? "1 star" : value is { } number ? number + " stars" : "unrated";

    private async Task ConfirmDeleteAsync(IReadOnlyList<ClipRecord> clips)
    {
        if (Working)
        {
            return;
        }

        if (clips.Count == 0)
        {
            ShowError("There are no clips to delete.");
            return;
        }

        // Counts only clips whose file sits outside the Library folder; clips with no FilePath are
        // not counted. Those videos are kept on disk, so the dialog warns about them.
        int external = clips.Count(clip => clip.FilePath != null && !ClipEditing.IsOwnedFile(clip, App.Paths.Library));
        var dialog = new ContentDialog { XamlRoot = XamlRoot };
        dialog.Title = clips.Count == 1 ? "Delete this clip?" : $"Delete {clips.Count} clips?";
        dialog.Content = "Their Library copies and reviews will be removed. Original OBS replays and exported videos stay."
            + (external <= 0 ? "" : $" {external} clip{(external == 1 ? "'s video lives" : "s' videos live")} outside the Library and will be kept on disk.");
        dialog.PrimaryButtonText = "Delete";
        dialog.CloseButtonText = "Cancel";
        // Defaulting to Close means pressing Enter cancels instead of deleting.
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await DeleteClipsAsync(clips);
    }

    private async Task LoadThumbnailsAsync(CancellationToken token)
    {
        thumbnailsRunning = true;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Visible items are searched first, so thumbnails on screen are rendered before
                // the rest of the library.
                ClipListItem? item = visibleItems.Concat(allItems.Values).FirstOrDefault(candidate =>
                    candidate.Thumbnail == null && candidate.FileAvailable && !thumbnailsRequested.Contains(candidate.Id));
                if (item == null)
                {
                    return;
                }

                // The id is marked before the await, so a clip that fails or yields no bytes is
                // not picked again, and the loop can't spin on an unreadable file.
                thumbnailsRequested.Add(item.Id);
                try
                {
                    byte[]? bytes = await TimelineFrames.ThumbnailAsync(window.MediaTools.Ffmpeg, item.Clip.FilePath, item.Clip.Duration, Path.Combine(App.Paths.Root, "Cache"), item.Id, token);
                    if (bytes == null || token.IsCancellationRequested)
                    {
                        // Moves on to the next candidate; this id stays marked and won't be
                        // retried in this pass.
                        continue;
                    }

                    using var stream = new MemoryStream(bytes);
                    // Decoding at 192 pixels wide keeps list thumbnails small in memory.
                    var image = new BitmapImage { DecodePixelWidth = 192 };
                    await image.SetSourceAsync(stream.AsRandomAccessStream());
                    item.Thumbnail = image;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                }
            }
        }
        finally
        {
            // Runs on every exit path, so the flag is cleared after finishing, cancelling or
            // failing.
            thumbnailsRunning = false;
        }
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        ClipRecord? clip = Selected;
        if (clip == null)
        {
            return;
        }

        // A clip with no file path counts as owned and gets the "Delete" wording.
        bool owned = clip.FilePath == null || ClipEditing.IsOwnedFile(clip, App.Paths.Library);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = owned ? "Delete this app clip?" : "Remove this clip from the Library?",
            Content = owned
                ? "The Library copy and its review will be removed. Your original OBS replay and exported videos will stay."
                : "Its review will be removed. The video file stays where it is.",
            PrimaryButtonText = owned ? "Delete" : "Remove",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await DeleteClipAsync(clip);
    }

    private async void OnExportAs(object sender, RoutedEventArgs e)
    {
        ClipRecord? clip = Selected;
        if (clip == null || Working)
        {
            return;
        }

        try
        {
            var picker = new FileSavePicker
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(ExportNaming.FileName(clip, trimLoaded ? SelectedAspect : OutputAspectRatio.Original, BurnSelected)),
                DefaultFileExtension = ".mp4"
            };
            picker.FileTypeChoices.Add("MP4 video", new[] { ".mp4" });
            // Desktop WinUI pickers must be tied to a window handle before they are shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            StorageFile? file = await picker.PickSaveFileAsync();
            if (file == null)
            {
                return;
            }

            await ExportCurrentAsync(file.Path);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void OnLocate(object sender, RoutedEventArgs e)
    {
        ClipRecord? clip = Selected;
        if (clip == null || Working)
        {
            return;
        }

        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
            foreach (string extension in new[] { ".mp4", ".mkv", ".mov", ".flv", ".ts", ".webm", ".avi" })
            {
                picker.FileTypeFilter.Add(extension);
            }

            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            StorageFile? file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }

            // The returned duration is passed to Relocate. If validation throws, Relocate is never
            // called, and the catch below reports the error.
            double duration = await new MediaClipValidator().ValidateAsync(file.Path, CancellationToken.None);
            window.Clips.Relocate(clip.Id, file.Path, duration);
            // Clearing the mark and the old image lets the loader build a thumbnail from the new
            // file.
            thumbnailsRequested.Remove(clip.Id);
            ClipListItem? item = Item(clip.Id);
            if (item != null)
            {
                item.Thumbnail = null;
            }

            ShowSuccess("Clip found. The video stays where it is; the Library now points to it.");
            Reload(true);
        }
        catch (Exception ex)
        {
            ShowError("That file can't be used for this clip. " + ex.Message);
        }
    }

    private async void OnOpenExports(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = window.Editing.ExportDirectory;
            // Creates the folder if it is missing, so the launch has an existing path to open.
            Directory.CreateDirectory(folder);
            // The launcher reports failure by returning false. Throwing turns that into the same
            // error message the catch shows.
            if (!await Windows.System.Launcher.LaunchFolderPathAsync(folder))
            {
                throw new IOException("Couldn't open the exports folder.");
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }
}
