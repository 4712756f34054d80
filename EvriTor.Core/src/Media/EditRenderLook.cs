/*
 * Turns a ColorLook into FFmpeg filter text. Resolve checks the user values, combines them with
 * the preset chosen by look.Filter and clamps the result, and both public methods build their
 * strings from that resolved tuple. Filter produces the grading chain and VignetteFilter a
 * separate vignette, each returning null when it would change nothing.
 */
using System.Globalization;

namespace EvriTor.Core.Media;

/// <summary>Builds bounded FFmpeg colour-grade expressions from validated look values.</summary>
public static class EditRenderLook
{
    /// <summary>Returns a converted video-filter chain, or null when the look is an identity.</summary>
    public static string? Filter(ColorLook look)
    {
        // Channel maps each 8-bit or deeper value around mid-grey: scale the distance from half of
        // maxval by contrast, shift by brightness, clip to range, then multiply by the channel's
        // warmth gain.
        var (brightness, contrast, saturation, warmth, _) = Resolve(look);
        string Channel(double gain) => "'clip((val-maxval*0.5)*" + F(contrast) +
            "+maxval*" + F(0.5 + brightness) + ",0,maxval)*" + F(gain) + "'";

        // Identity check uses a 0.001 tolerance, so tiny float residue from preset arithmetic does
        // not produce a no-op filter chain.
        if (Math.Abs(brightness) <= 0.001 && Math.Abs(contrast - 1) <= 0.001 &&
            Math.Abs(saturation - 1) <= 0.001 && Math.Abs(warmth) <= 0.001) return null;

        var graded = new List<string> { "format=gbrp" };
        if (Math.Abs(saturation - 1) > 0.001)
        {
            // The mixer rows all use the same luma weights, and those weights sum to 1, so two
            // passes at √s compose exactly to one pass at s. At s = 2.5 a single pass gives rr ≈
            // 2.18, while each √s ≈ 1.58 pass keeps rr ≈ 1.46.
            if (saturation > 2) { graded.Add(Saturation(Math.Sqrt(saturation))); graded.Add(Saturation(Math.Sqrt(saturation))); }
            else graded.Add(Saturation(saturation));
        }
        // Warmth tilts the gains in opposite directions; warmth 0.5 gives red 1.06, green 1.01 and
        // blue 0.925.
        if (Math.Abs(brightness) > 0.001 || Math.Abs(contrast - 1) > 0.001 || Math.Abs(warmth) > 0.001)
            graded.Add("lutrgb=r=" + Channel(1 + .12 * warmth) + ":g=" + Channel(1 + .02 * warmth) + ":b=" + Channel(1 - .15 * warmth));
        graded.Add("format=yuv420p");
        return string.Join(',', graded);
    }

    /// <summary>Returns a standalone vignette filter, or null when the vignette is negligible.</summary>
    public static string? VignetteFilter(ColorLook look)
    {
        double vignette = Resolve(look).Vignette;
        // The vignette strength becomes the filter angle at half scale, so 0.45 gives angle=0.225.
        return vignette > .01 ? "vignette=angle=" + F(vignette * .5) : null;
    }

    private static string Saturation(double sat)
    {
        // Each row blends the pixel's own channel with its luma: 0 yields greyscale and 1 yields
        // the identity matrix.
        double red = .2126 * (1 - sat), green = .7152 * (1 - sat), blue = .0722 * (1 - sat);
        return "colorchannelmixer=rr=" + F(red + sat) + ":rg=" + F(green) + ":rb=" + F(blue) + ":" +
               "gr=" + F(red) + ":gg=" + F(green + sat) + ":gb=" + F(blue) + ":br=" + F(red) + ":bg=" + F(green) + ":bb=" + F(blue + sat);
    }

    private static (double Brightness, double Contrast, double Saturation, double Warmth, double Vignette) Resolve(ColorLook look)
    {
        ArgumentNullException.ThrowIfNull(look);
        // Out-of-range or NaN inputs fail these pattern checks only when they are outside the
        // bounds; an undefined preset enum also throws.
        if (!Enum.IsDefined(look.Filter) || look.Brightness is < -.5 or > .5 || look.Contrast is < .4 or > 1.8 ||
            look.Saturation is < 0 or > 2.5 || look.Warmth is < -1 or > 1 || look.Vignette is < 0 or > 1)
            throw new ArgumentException("Invalid color look.", nameof(look));

        (double brightness, double contrast, double saturation, double warmth, double vignette) = look.Filter switch
        {
            LookFilter.Vivid => (0.0, 1.06, 1.35, 0.0, 0.0),
            LookFilter.Cinematic => (0.0, 1.12, 0.88, 0.15, 0.45),
            LookFilter.Warm => (0.0, 1.00, 1.08, 0.55, 0.0),
            LookFilter.Cool => (0.0, 1.00, 1.00, -0.5, 0.0),
            LookFilter.Mono => (0.0, 1.15, 0.0, 0.0, 0.0),
            LookFilter.Faded => (0.05, 0.82, 0.78, 0.0, 0.0),
            LookFilter.Punchy => (0.0, 1.22, 1.20, 0.0, 0.25),
            _ => (0.0, 1.0, 1.0, 0.0, 0.0)
        };
        // Presets add brightness and warmth, multiply contrast and saturation, and take the larger
        // vignette, then re-clamp; Cinematic with user contrast 1.8 gives 2.016, clamped to 1.8.
        return (Math.Clamp(brightness + look.Brightness, -.5, .5), Math.Clamp(contrast * look.Contrast, .4, 1.8),
            Math.Clamp(saturation * look.Saturation, 0, 2.5), Math.Clamp(warmth + look.Warmth, -1, 1), Math.Max(vignette, look.Vignette));
    }

    /// <summary>
    /// G17 with invariant culture keeps full precision and always uses a dot decimal separator,
    /// which the filter syntax needs.
    /// </summary>
    private static string F(double value) => value.ToString("G17", CultureInfo.InvariantCulture);
}
