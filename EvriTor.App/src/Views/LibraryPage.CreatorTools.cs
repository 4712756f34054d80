/*
 * Drives the creator panel's sound inspector and the probe that counts the source's audio tracks.
 * RefreshCreatorSoundInspector builds the inspector on first use, subscribes its SoundChanged to
 * validated history updates, and pushes the current sound, track count and status into it.
 * ProbeCreatorSoundAsync fills creatorSourceTrackCount and creatorSoundStatus at most once until
 * ResetCreatorSound cancels the probe and clears both.
 */
using EvriTor.Core.Media;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage
{
    private void RefreshCreatorSoundInspector()
    {
        if (creatorHistory is not { } history) return;
        // The inspector and its handler are created once and reused on later refreshes.
        if (creatorSoundInspector is null)
        {
            creatorSoundInspector = new();
            creatorSoundInspector.SoundChanged += sound =>
            {
                // Changes are ignored while work is running, when the track count is unknown or
                // zero, or with no history or selected clip.
                if (Working || creatorSourceTrackCount is not > 0 ||
                    creatorHistory is not { } edits || Selected is not { } clip) return;
                try
                {
                    var next = edits.Current with { Sound = sound };
                    // Validate throws ArgumentException for a sound that does not fit the clip
                    // duration; that is shown as an error and history is left unchanged.
                    next.Validate(clip.Duration);
                    // The preview is released only when Apply reports an actual change.
                    if (edits.Apply(next)) ReleaseCreatorPreview();
                    RefreshCreatorWorkspace();
                }
                catch (ArgumentException error) { ShowError(error.Message); }
            };
        }
        CreatorPanel.SetInspector(creatorSoundInspector);
        creatorSoundInspector.Apply(new(
            history.Current.Sound, creatorSourceTrackCount,
            !Working && window.MediaTools.Available, creatorClipId, creatorSoundStatus));
    }
    private void ResetCreatorSound()
    {
        creatorSoundProbe?.Cancel();
        creatorSoundProbe = null;
        creatorSourceTrackCount = null;
        creatorSoundStatus = null;
    }
    private async Task ProbeCreatorSoundAsync()
    {
        // Skips when a probe is already running, the count is already known, or there is no clip
        // or file path.
        if (creatorSoundProbe is not null || creatorSourceTrackCount is not null ||
            Selected is not { } clip || clip.FilePath is not { } path) return;
        if (!window.MediaTools.Available)
        {
            creatorSoundStatus = "Restore video support to inspect the source tracks.";
            return;
        }
        using var cancellation = new CancellationTokenSource();
        creatorSoundProbe = cancellation;
        creatorSoundStatus = "Checking the source audio tracks…";
        try
        {
            var processor = new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe);
            var count = await processor.ProbeAudioTrackCountAsync(path, cancellation.Token);
            // Discards the result if the probe was cancelled or replaced, the page was hidden, or
            // the selection changed while awaiting.
            if (cancellation.IsCancellationRequested || !visible ||
                creatorSoundProbe != cancellation || Selected?.Id != clip.Id) return;
            creatorSourceTrackCount = count;
            creatorSoundStatus = count == 0 ? "This source has no embedded audio." : null;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (creatorSoundProbe == cancellation)
                creatorSoundStatus = "Couldn't inspect the source audio. Switch tools and try again.";
        }
        finally
        {
            // Only the probe that still owns creatorSoundProbe clears it and triggers a refresh; a
            // superseded probe leaves the state alone.
            if (creatorSoundProbe == cancellation)
            {
                creatorSoundProbe = null;
                if (visible) RefreshCreatorWorkspace();
            }
        }
    }
}
