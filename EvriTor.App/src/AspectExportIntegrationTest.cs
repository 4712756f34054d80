using System.Diagnostics;
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App;

/// <summary>
/// Exports the page's 2–7 s selection once per output shape, then twice more as portrait with the
/// crop dragged against each side, and probes every file for the canvas VideoFraming gives.
/// </summary>
internal static class AspectExportIntegrationTest
{
    public static async Task VerifyAsync(MainWindow window, LibraryPage page, string clipId, string directory)
    {
        var picker = (ComboBox)page.FindName("AspectBox");
        var overlay = (ReframeOverlay)page.FindName("CropOverlay");
        var processor = new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe);
        var source = await processor.ProbeAsync(window.Clips.List().Single(clip => clip.Id == clipId).FilePath);
        var reports = new List<object>();
        foreach (var (aspect, drag) in new[] { (OutputAspectRatio.Portrait, 0), (OutputAspectRatio.Square, 0),
            (OutputAspectRatio.Landscape, 0), (OutputAspectRatio.Portrait, -10_000), (OutputAspectRatio.Portrait, 10_000) })
        {
            // Selecting by index assumes the picker items follow the OutputAspectRatio enum order.
            picker.SelectedIndex = (int)aspect;
            await Task.Delay(200);
            if (drag != 0)
            {
                // A drag far past the frame must stop at the edge, and the export must keep the
                // crop inside the source.
                overlay.BeginDrag();
                overlay.DragBy(drag, drag);
                overlay.EndDrag(false);
            }
            var previous = window.Clips.LatestExport(clipId)?.Id;
            VideoViewerIntegrationTest.Invoke(page, "ExportButton");
            await UntilAsync(() => !page.Working, $"The {aspect} export did not finish.");
            var job = window.Clips.LatestExport(clipId);
            if (job is null || job.Id == previous || job.Status != "ready")
                throw new IOException($"The {aspect} export failed: {job?.Error}");
            var info = await processor.ProbeAsync(job.OutputPath);
            var canvas = VideoFraming.Canvas(source.Width, source.Height, aspect);
            if ((info.Width, info.Height) != canvas || Math.Abs(info.Duration - 5) > .15)
                throw new IOException($"The {aspect} export is {info.Width}x{info.Height}, {info.Duration:0.00} s; expected {canvas.Width}x{canvas.Height}, 5 s.");
            reports.Add(new { Aspect = aspect.ToString(), Drag = drag, info.Width, info.Height, info.Duration });
            if (((Button)page.FindName("CenterCropButton")).IsEnabled)
                VideoViewerIntegrationTest.Invoke(page, "CenterCropButton");
        }
        // Later checks on the same clip start from the original framing.
        picker.SelectedIndex = (int)OutputAspectRatio.Original;
        await Task.Delay(150);
        await File.WriteAllTextAsync(Path.Combine(directory, "aspect-export.json"),
            JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static async Task UntilAsync(Func<bool> condition, string message)
    {
        var elapsed = Stopwatch.StartNew();
        while (!condition())
        {
            // An export gets up to 90 seconds, checked every 200 ms.
            if (elapsed.Elapsed.TotalSeconds > 90) throw new IOException(message);
            await Task.Delay(200);
        }
    }
}
