/*
 * Runs the Library page's long editing jobs: saving a selected range as a new clip, installing
 * local speech, and generating captions. The editCancellation field serves as both the cancel
 * source and the busy marker. Each handler creates it, calls UpdateEditing, awaits the work, then
 * disposes it, clears it and calls UpdateEditing again in finally. The captionActivity flag
 * records whether the current job concerns captions.
 */
using System.Diagnostics;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Page, ITrimDraftPage
{
    /// <summary>
    /// Builds a progress reporter whose updates are ignored once the job's token is cleared. The
    /// fraction is clamped to 0..1 and scaled, so 0.42 sets the bar to 42. The remaining-time text
    /// is appended only when it is non-empty.
    /// </summary>
    IProgress<double> ExportProgress(string label)
    {
        var started = Stopwatch.StartNew();
        return new Progress<double>(fraction =>
        {
            if (editCancellation == null) return; // Late update after completion; nothing is interrupted.
            EditProgress.IsIndeterminate = false;
            EditProgress.Value = Math.Clamp(fraction, 0, 1) * 100;
            var remaining = MediaProgress.Remaining(fraction, started.Elapsed);
            ExportStatus.Text = $"{label} · {fraction:P0}" + (remaining.Length > 0 ? " · " + remaining : "");
        });
    }

    async void OnSaveRange(object sender, RoutedEventArgs args)
    {
        var clip = Selected;
        // A non-null token means another job is still running, so this returns rather than
        // replacing that job's token.
        if (clip == null || editCancellation != null) return;
        captionActivity = false;
        editCancellation = new CancellationTokenSource();
        UpdateEditing();
        ExportStatus.Text = "Saving the range as a new clip…";
        try
        {
            var duration = await ReviewDurationAsync(clip, editCancellation.Token);
            // A review with no end means the range runs to the clip's end, hence the fallback to
            // the measured duration.
            var review = BoundedReview(CurrentReview(), duration);
            var segment = await window.Editing.SaveRangeAsClipAsync(clip, review.Start, review.End ?? duration,
                editCancellation.Token);
            ExportStatus.Text = $"Saved “{segment.Title}” to the Library.";
            Reload();
        }
        catch (OperationCanceledException) { ExportStatus.Text = "Cancelled. Nothing was added."; }
        catch (Exception error) { ExportStatus.Text = "Couldn't save the range."; ShowError(error.Message); }
        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }
    }

    /// <summary>
    /// Cancels whichever job currently owns the token; it does nothing when no job is running.
    /// </summary>
    void OnCancelEdit(object sender, RoutedEventArgs args) => editCancellation?.Cancel();

    async void OnSpeechSetup(object sender, RoutedEventArgs args)
    {
        captionActivity = true;
        ExportStatus.Text = "Setting up local speech…";
        editCancellation = new CancellationTokenSource();
        UpdateEditing();
        try
        {
            await window.SpeechTools.InstallAsync(new Progress<string>(message => ExportStatus.Text = message), editCancellation.Token);
            ExportStatus.Text = "Local English speech is ready.";
        }
        catch (OperationCanceledException) { ExportStatus.Text = "Speech download cancelled. You can retry."; }
        catch (Exception error) { ShowError(error.Message); }
        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }
    }

    async void OnTranscribe(object sender, RoutedEventArgs args)
    {
        var clip = Selected;
        if (clip?.FilePath == null) return;
        captionActivity = true;
        CaptionSavedStatus.Text = "";
        ExportStatus.Text = "Generating captions locally…";
        editCancellation = new CancellationTokenSource();
        UpdateEditing();
        try
        {
            var generated = await window.Transcription.TranscribeAsync(clip.FilePath, new Progress<string>(message => ExportStatus.Text = message), editCancellation.Token);
            // If another clip was loaded during transcription, the result is dropped so captions
            // never land on the wrong clip.
            if (loadedClipId != clip.Id) return;
            ReplaceCaptions(generated);
            // Saves immediately so the generated captions persist without a further edit.
            SaveCaptionsNow();
            ExportStatus.Text = captions!.Count == 0 ? "No speech found." : "Captions generated on this PC. Review the words before exporting.";
        }
        catch (OperationCanceledException) { ExportStatus.Text = "Transcription cancelled."; }
        catch (Exception error) { ShowError(error.Message); }
        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }
    }

    /// <summary>
    /// Wraps the clip in a one-element array to reuse the batch delete path.
    /// </summary>
    internal Task DeleteClipAsync(ClipRecord clip) => DeleteClipsAsync(new[] { clip });
}
