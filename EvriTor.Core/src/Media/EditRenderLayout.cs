/*
 * Builds the FFmpeg fragment that frames the concatenated picture for the output aspect. It
 * produces either a portrait stack of cropped gameplay and a webcam band, or a crop that pans to
 * follow reframe keys. SourceClock maps output time to source time across edit pieces, and Focus
 * interpolates key values over that time. The fragment reads [picture] and leaves its output
 * unlabeled, the form EditRenderGraph.Build takes as composedPicture; null means no fragment is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvriTor.Core.Media;

/// <summary>Constant-size, timeline-piecewise framing and vertical composition instructions.</summary>
internal static class EditRenderLayout
{
    public static string? Build(
        MediaInfo source,
        OutputAspectRatio aspect,
        VideoCropPosition? crop,
        FacecamLayout? facecam,
        IReadOnlyList<ReframeKey> keys,
        IReadOnlyList<EditSegment> pieces)
    {
        if (crop is not null) VideoFraming.Validate(crop);
        var canvas = VideoFraming.Canvas(source.Width, source.Height, aspect);
        // Keyed focus needs each frame's source time, so the clock is built only when keys exist;
        // otherwise horizontal focus is the crop's X, or the centre when there is no crop.
        var clock = keys.Count == 0 ? null : SourceClock(pieces);
        var focusX = clock is null ? MediaProcessor.Seconds(crop?.X ?? .5) : Focus(clock, keys, key => key.FocusX);
        if (aspect == OutputAspectRatio.Portrait && facecam is { Enabled: true })
        {
            var (x, y, width, height) = facecam.Region;
            // The normalized facecam region is turned into pixels, clamped to stay inside the
            // frame and to keep at least 2 pixels in each direction.
            var cropX = Math.Clamp((int)Math.Round(x * source.Width), 0, source.Width - 2);
            var cropY = Math.Clamp((int)Math.Round(y * source.Height), 0, source.Height - 2);
            var cropWidth = Math.Clamp((int)Math.Round(width * source.Width), 2, source.Width - cropX);
            var cropHeight = Math.Clamp((int)Math.Round(height * source.Height), 2, source.Height - cropY);
            var camH = CameraBand(canvas.Height, facecam);
            // Gameplay deliberately fills vertically and may be cropped horizontally; the
            // selected source rectangle, never the whole webcam, owns its framing policy.
            var game = Fill(source.Width, source.Height, canvas.Width, canvas.Height - camH, focusX, "0.5");
            var cam = Fill(cropWidth, cropHeight, canvas.Width, camH, "0.5", "0.5");
            return $"[picture]split=2[gamesrc][camsrc];[gamesrc]{game}[game];[camsrc]crop={cropWidth}:{cropHeight}:{cropX}:{cropY}:exact=1,{cam}[cam];" +
                (facecam.OnTop ? "[cam][game]vstack=inputs=2" : "[game][cam]vstack=inputs=2");
        }
        // Only keyed reframing with a crop and a non-original aspect is built here; every other
        // case returns null.
        if (crop is null || clock is null || aspect == OutputAspectRatio.Original) return null;
        var visual = VideoFraming.SourceCrop(source.Width, source.Height, aspect, crop);
        var focusY = Focus(clock, keys, key => key.FocusY);
        return $"[picture]{Crop(source.Width, source.Height, visual.Width, visual.Height, focusX, focusY)}," +
            $"scale={canvas.Width}:{canvas.Height}:reset_sar=1,setsar=1";
    }

    private static string Fill(int width, int height, int outputWidth, int outputHeight, string focusX, string focusY)
    {
        // A 1920×1080 source filling 1080×1920 needs width 1080·1080/1920 = 607 and height
        // 1920·1920/1080 = 3413, which is clamped to 1080, giving a 607×1080 slice.
        var (cropWidth, cropHeight) = FillCrop(width, height, outputWidth, outputHeight);
        return $"{Crop(width, height, cropWidth, cropHeight, focusX, focusY)},scale={outputWidth}:{outputHeight}:reset_sar=1,setsar=1";
    }

    /// <summary>The portrait facecam layout's camera band height on a canvas of this height.</summary>
    internal static int CameraBand(int canvasHeight, FacecamLayout facecam) =>
        Math.Clamp((int)Math.Round(canvasHeight * facecam.SafeShare / 2d) * 2, 2, canvasHeight - 2);

    /// <summary>The slice of a width x height source that fills an output of the given size.</summary>
    internal static (int Width, int Height) FillCrop(int width, int height, int outputWidth, int outputHeight) =>
        (Math.Clamp((int)((long)height * outputWidth / outputHeight), 2, width),
         Math.Clamp((int)((long)width * outputHeight / outputWidth), 2, height));

    /// <summary>
    /// A focus of 0 to 1 slides the crop across the unused margin, from the left or top edge to the
    /// right or bottom edge.
    /// </summary>
    private static string Crop(int width, int height, int croppedWidth, int croppedHeight, string focusX, string focusY) =>
        $"crop={croppedWidth}:{croppedHeight}:x='{width - croppedWidth}*({focusX})':y='{height - croppedHeight}*({focusY})':exact=1";

    private static string SourceClock(IReadOnlyList<EditSegment> pieces)
    {
        var starts = EditTimeline.Starts(pieces);
        // Piece starts are snapped to 1/60 s, the video rate EditRenderGraph cuts on, so each
        // switch lands on the frame where the cut is.
        double Boundary(int i) => Math.Round(starts[i] * 60d, MidpointRounding.AwayFromZero) / 60d;
        string Map(int lo, int hi)
        {
            // A leaf maps t to segment.Start plus the elapsed output time times speed, clipped to
            // that piece's source range.
            if (lo == hi) { var segment = pieces[lo]; return $"clip({F(segment.Start)}+(t-({F(Boundary(lo))}))*{F(segment.SafeSpeed)},{F(segment.Start)},{F(segment.End)})"; }
            var mid = (lo + hi) / 2;
            // A balanced if-tree keeps expression depth logarithmic in the number of pieces; the 2
            // µs slack assigns a frame sitting on a boundary to the later piece.
            return $"if(lt(t+0.000002,{F(Boundary(mid + 1))}),{Map(lo, mid)},{Map(mid + 1, hi)})";
        }
        return Map(0, pieces.Count - 1);
    }

    private static string Focus(string clock, IReadOnlyList<ReframeKey> keys, Func<ReframeKey, double> value)
    {
        string Map(int lo, int hi)
        {
            if (lo + 1 == hi)
            {
                var a = keys[lo]; var b = keys[hi];
                return $"lerp({F(value(a))},{F(value(b))},clip((ld(0)-{F(a.Time)})/{F(b.Time - a.Time)},0,1))";
            }
            var mid = (lo + hi) / 2;
            return $"if(lt(ld(0),{F(keys[mid].Time)}),{Map(lo, mid)},{Map(mid, hi)})";
        }
        // The clock is evaluated once into register 0 and reused by every comparison, and a single
        // key becomes a constant. Outside the key range, the clip holds the first or last value.
        return keys.Count == 1 ? F(value(keys[0])) : "st(0," + clock + ");" + Map(0, keys.Count - 1);
    }

    /// <summary>
    /// G17 round-trips doubles, and invariant culture keeps a dot as the decimal separator inside
    /// filter expressions.
    /// </summary>
    private static string F(double value) => value.ToString("G17", CultureInfo.InvariantCulture);
}
