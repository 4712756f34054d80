/*
 * Builds FFmpeg filter strings for zoom punches and text overlays on a canvas of known size,
 * ignoring anything that starts at or after the output length. Zoom validates every punch and
 * folds all active ones into one zoompan. Its z, x and y expressions each pick, per frame, the
 * punch with the strongest eased weight. TextAsync validates every cue, writes each wrapped
 * caption into the scratch folder and emits one drawtext per cue that reads that file. Each
 * drawtext uses a font prepared once through Font.
 */
using System.Globalization;
using EvriTor.Core.Speech;

namespace EvriTor.Core.Media;

/// <summary>Builds bounded FFmpeg overlay chains from already-trimmed caption segments.</summary>
internal static class EditRenderOverlays
{
    internal static string? Zoom(IReadOnlyList<ZoomPunch> zooms, (int Width, int Height) canvas, double length)
    {
        // The 256 cap bounds the size of the generated expressions; validation runs over every
        // entry, even ones later dropped as past the end.
        if (zooms.Count > 256) throw new ArgumentException("Too many zooms.", nameof(zooms));
        foreach (var zoom in zooms)
            if (zoom is null || !ValidTime(zoom.Start, zoom.End) || !Unit(zoom.FocusX) || !Unit(zoom.FocusY) ||
                zoom.Scale is < 1.05 or > 3)
                throw new ArgumentException("Invalid zoom range or focus.", nameof(zooms));
        // A punch that starts inside the output but ends after it is kept; only its start is
        // compared to length.
        var active = zooms.Where(zoom => zoom.Start < length).ToArray();
        if (active.Length == 0) return null;

        // Register 0 holds the best weight seen so far and register 1 that punch's value. Final
        // then reads them, so overlapping punches never add together.
        string Piecewise(Func<ZoomPunch, double> value, string final)
        {
            string Range(int lo, int hi)
            {
                if (lo < hi)
                {
                    var mid = (lo + hi) / 2;
                    // Splitting the list in halves keeps nesting depth logarithmic, about 8 levels
                    // for 256 punches, instead of one level per punch.
                    return "(" + Range(lo, mid) + ");(" + Range(mid + 1, hi) + ")";
                }
                var punch = active[lo];
                // The ramp is at most 0.3 s and at most a third of the punch, so in and out ramps
                // never overlap.
                double ramp = Math.Min(.3, (punch.End - punch.Start) / 3);
                // zoompan runs with d=1 at fps=60, so the output frame number divided by 60 gives
                // seconds.
                var time = "(on/60)";
                var weight = "clip(min((" + time + "-" + F(punch.Start) + ")/" + F(ramp) + ",(" + F(punch.End) + "-" + time + ")/" + F(ramp) + "),0,1)";
                // The weight is smoothstepped, 3w²−2w³. A punch from 2 to 3 s at t = 2.15 has raw
                // weight 0.5, eased 0.5, so Scale 1.5 gives zoom 1.25.
                return "st(2," + weight + ");st(2,ld(2)*ld(2)*(3-2*ld(2)));if(gt(ld(2),ld(0)),st(1," + F(value(punch)) + ")+st(0,ld(2)),0)";
            }
            // Registers are reset at the start of each expression, because z, x and y are
            // evaluated as separate expressions.
            return "st(0,0);st(1,0);(" + Range(0, active.Length - 1) + ");" + final;
        }

        // Zoom stores Scale−1 so a zero weight yields exactly 1. The pan uses the focus fraction
        // of the cropped-away margin, so a focus of 0.5 stays centred.
        return "zoompan=z='" + Piecewise(zoom => zoom.Scale - 1, "1+ld(0)*ld(1)") + "'" +
               ":x='" + Piecewise(zoom => zoom.FocusX, "(iw-iw/zoom)*ld(1)") + "'" +
               ":y='" + Piecewise(zoom => zoom.FocusY, "(ih-ih/zoom)*ld(1)") + "'" +
               ":d=1:s=" + canvas.Width + "x" + canvas.Height + ":fps=60,setsar=1";
    }

    internal static async Task<string?> TextAsync(IReadOnlyList<TextOverlay> texts, string scratch,
        (int Width, int Height) canvas, double length, CancellationToken cancellationToken)
    {
        // Like Zoom, the whole list is validated before any cue is skipped or any file is written.
        if (texts.Count > 256) throw new ArgumentException("Too many text overlays.", nameof(texts));
        var filters = new List<string>();
        string? font = null;
        for (var index = 0; index < texts.Count; index++)
        {
            var cue = texts[index];
            if (cue is null || cue.Text is null || cue.Text.Length > 4096 || !ValidTime(cue.Start, cue.End) ||
                !Unit(cue.X) || !Unit(cue.Y) || cue.Size is < .02 or > .25 ||
                !Enum.IsDefined(cue.Style) || !Enum.IsDefined(cue.Motion) || !Enum.IsDefined(cue.Color))
                throw new ArgumentException("Invalid text overlay.", nameof(texts));
            // Blank cues and cues past the output end produce no file and no filter, though their
            // index still names later files.
            if (cue.Start >= length || string.IsNullOrWhiteSpace(cue.Text)) continue;
            var name = $"edit-overlay-{index}.txt";
            double pixels = Math.Min(canvas.Width, canvas.Height) * cue.Size;
            // Columns assume a glyph is about 0.8 of the font size across 90% of the width; on a
            // 1080×1920 canvas with Size 0.05, pixels is 54 and the column count is 22.
            var text = Wrap(cue.Text, Math.Max(1, (int)(canvas.Width * .9 / (pixels * .8))));
            // Text goes through a file with expansion=none, so caption characters are never parsed
            // as filter syntax or drawtext expansions.
            await File.WriteAllTextAsync(Path.Combine(scratch, name), text, cancellationToken);
            // The font is resolved only once, and only if at least one cue is drawn.
            font ??= Font(scratch);
            double end = Math.Min(cue.End, length), fade = (end - cue.Start) / 3;
            // Fades take at most a third of the visible span each, capped at 0.25 s in and 0.2 s
            // out. The span ends at the output length if the cue runs past it.
            string fadeIn = "min(1,(t-" + F(cue.Start) + ")/" + F(Math.Min(.25, fade)) + ")", fadeOut = "min(1,(" + F(end) + "-t)/" + F(Math.Min(.2, fade)) + ")", color = Color(cue.Color);
            // Pop reaches full opacity at 40% of its fade-in because fadeIn is multiplied by 2.5.
            string alpha = cue.Motion is TextMotion.Fade or TextMotion.Rise ? "min(" + fadeIn + "," + fadeOut + ")" :
                cue.Motion == TextMotion.Pop ? "min(1,min(2.5*" + fadeIn + "," + fadeOut + "))" : "1";
            // A positive y offset moves down, so Rise starts 4% of the frame height low and eases
            // up into place.
            string rise = cue.Motion == TextMotion.Rise ? "+h*0.04*pow(1-" + fadeIn + ",3)" : "";
            // Pop scales from 0.6 to 1.08 over the first 70% of the fade-in, then settles back to
            // 1.0.
            string pop = cue.Motion == TextMotion.Pop ? "*if(lt(" + fadeIn + ",0.7),0.6+0.48*" + fadeIn + "/0.7,1.08-0.08*(" + fadeIn + "-0.7)/0.3)" : "";
            string size = "max(4," + F(pixels) + pop + ")";
            string? background = cue.Style == TextStyle.Boxed ? ":box=1:boxcolor=black@0.68:boxborderw=" + Math.Max(2, (int)(pixels * .38)) :
                cue.Style == TextStyle.Highlight ? ":box=1:boxcolor=" + color + ":boxborderw=" + Math.Max(2, (int)(pixels * .38)) :
                cue.Style == TextStyle.Neon ? ":borderw=" + Math.Max(1, (int)(pixels * .1)) + ":bordercolor=" + color + "@0.6:shadowcolor=" + color + "@0.45:shadowy=2" :
                cue.Style == TextStyle.Bold ? ":borderw=" + Math.Max(1, (int)(pixels * .07)) + ":bordercolor=black:shadowcolor=black@0.8:shadowy=1" : ":shadowcolor=black@0.8:shadowy=1";
            // Highlight paints the box in the cue colour, so the text switches to near-black to
            // stay readable.
            string textColor = cue.Style == TextStyle.Highlight ? Color(TextColor.Black) : color;
            filters.Add("drawtext=textfile=" + name + ":expansion=none" + font + ":text_align=C" +
                ":fontsize='" + size + "':fontcolor=" + textColor + ":alpha='" + alpha + "'" +
                ":x='w*" + F(cue.X) + "-text_w/2':y='h*" + F(cue.Y) + "-text_h/2" + rise + "'" +
                ":enable='gte(t," + F(cue.Start) + ")*lt(t," + F(end) + ")'" + background);
        }
        return filters.Count == 0 ? null : string.Join(',', filters);
    }

    // A copy in the scratch folder avoids passing the Windows font folder to FFmpeg.
    private static string Font(string scratch)
    {
        // Outside Windows a fontconfig family name is used and nothing is copied.
        if (!OperatingSystem.IsWindows()) return ":font=Sans";
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Candidates are tried in this order and the first one found wins.
        foreach (var name in new[] { "arialbd.ttf", "segoeuib.ttf", "arial.ttf", "segoeui.ttf" })
        {
            if (fonts.Length > 0 && File.Exists(Path.Combine(fonts, name)))
            { File.Copy(Path.Combine(fonts, name), Path.Combine(scratch, "edit-font.ttf")); return ":fontfile=edit-font.ttf"; }
        }
        throw new IOException("EvriTor couldn't find an installed font for text overlays.");
    }

    private static string Wrap(string text, int columns)
    {
        var lines = new List<string>();
        // NUL characters are dropped and all newline styles are normalised to \n before splitting
        // into paragraphs.
        foreach (var original in text.Trim().Replace("\0", "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Work is done in text elements, so a base character and its combining marks are never
            // split across lines.
            var bounds = StringInfo.ParseCombiningCharacters(original);
            // Output is capped at 8 lines in total across all paragraphs; an empty paragraph still
            // uses one line.
            if (lines.Count >= 8) break;
            if (bounds.Length == 0) { lines.Add(""); continue; }
            int start = 0;
            while (start < bounds.Length && lines.Count < 8)
            {
                var end = Math.Min(start + columns, bounds.Length);
                // The split searches back from the column limit for whitespace. If there is none,
                // the line is cut hard at the limit. With "hello world" and 8 columns it breaks at
                // the space, giving "hello" and "world".
                if (end < bounds.Length)
                    for (var at = end; at > start; at--)
                        if (char.IsWhiteSpace(original, bounds[at])) { end = at; break; }
                var boundary = end < bounds.Length ? bounds[end] : original.Length;
                lines.Add(original[bounds[start]..boundary].TrimEnd());
                // All whitespace belongs to the boundary; never carry it into the next editable line.
                start = end;
                while (start < bounds.Length && char.IsWhiteSpace(original, bounds[start])) start++;
                if (lines.Count >= 8) break;
            }
        }
        return string.Join('\n', lines);
    }

    private static string Color(TextColor color) => color switch
    {
        TextColor.Yellow => "0xFFDB1A", TextColor.Red => "0xFF3B3B", TextColor.Orange => "0xFF8C26",
        TextColor.Green => "0x4DF266", TextColor.Cyan => "0x40E6FF", TextColor.Pink => "0xFF66CC",
        TextColor.Black => "0x0D0D0D", _ => "white"
    };
    /// <summary>
    /// The third-of-duration check rejects spans so tiny that dividing by 3 underflows to zero,
    /// since that third is later a divisor for fades and ramps.
    /// </summary>
    private static bool ValidTime(double start, double end) =>
        double.IsFinite(start) && start >= 0 && double.IsFinite(end) && end > start &&
        (end - start) / 3 > 0;
    /// <summary>
    /// NaN fails both comparisons and is therefore rejected.
    /// </summary>
    private static bool Unit(double value) => value is >= 0 and <= 1;
    private static string F(double value) => value.ToString("G17", CultureInfo.InvariantCulture);
}
