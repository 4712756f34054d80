/*
 * Checks how export file names are built and kept unique. FileName combines a title, an aspect
 * label and an optional captions tag. Sanitize turns a title into a name Windows accepts. Unique
 * finds a free path in a folder by adding a numbered suffix.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Media;

namespace EvriTor.Tests.Clips;

public sealed class ExportNamingTests
{
    [Fact]
    public void ExportNamesAreSafeOnWindowsAndNeverTakeAnExistingFile()
    {
        var clip = new ClipRecord("id-1", "2025-03-04T05:06:07.0000000+00:00", "voice", "ready", null!, null!, 3, null!);
        // The default title comes from the creation time in local time, so the test computes the
        // expected text the same way rather than fixing a time zone.
        var created = DateTimeOffset.Parse(clip.Created).ToLocalTime().ToString("yyyy-MM-dd h-mm-ss tt");
        Assert.Equal($"Clip {created} 9x16 captions.mp4", ExportNaming.FileName(clip with { Name = " " }, OutputAspectRatio.Portrait, true));
        // When the creation time cannot be parsed, the title falls back to the clip id.
        Assert.Equal("Clip id-1 1x1.mp4", ExportNaming.FileName(clip with { Created = "yesterday" }, OutputAspectRatio.Square));
        // Each character that Windows forbids in file names becomes "-".
        Assert.Equal("Ace- round 1-.mp4", ExportNaming.FileName(clip with { Name = "Ace: round 1?" }, OutputAspectRatio.Original));

        // Reserved device names such as con, COM3 and lpt1 get a "Clip " prefix even with an
        // extension, while COMA passes unchanged. A name made only of dots and spaces becomes
        // "Clip", and a tab and a bar each become "-".
        Assert.Equal(["Clip con", "Clip COM3.final", "COMA", "Clip lpt1", "Clip", "a-b-c", "x"],
            new[] { "con", "COM3.final", "COMA", "lpt1", " ... ", "a\tb|c", "x.. " }.Select(ExportNaming.Sanitize));
        // Cut at 80 characters, without leaving a trailing space or dot.
        Assert.Equal(new string('a', 78), ExportNaming.Sanitize(new string('a', 78) + ". " + new string('b', 30)));

        var taken = new HashSet<string> { Path.Combine("/exports", "Clip.mp4"), Path.Combine("/exports", "Clip (2).mp4") };
        // Unique tries the plain name first, then " (2)", " (3)" and so on before the extension,
        // until the check returns false.
        Assert.Equal(Path.Combine("/exports", "Clip (3).mp4"), ExportNaming.Unique("/exports", "Clip.mp4", taken.Contains));
        Assert.Equal(Path.Combine("/exports", "Other.mp4"), ExportNaming.Unique("/exports", "Other.mp4", taken.Contains));
        // When every candidate is taken, Unique throws IOException.
        Assert.Throws<IOException>(() => ExportNaming.Unique("/exports", "Clip.mp4", _ => true));

        var folder = Directory.CreateTempSubdirectory("evritor-naming-").FullName;
        // The overload without a check looks at the folder on disk and treats a name as taken when
        // its .partial file exists.
        File.WriteAllText(Path.Combine(folder, "Clip.mp4.partial"), "");
        Assert.Equal(Path.Combine(folder, "Clip (2).mp4"), ExportNaming.Unique(folder, "Clip.mp4"));
        Directory.Delete(folder, true);
    }
}
