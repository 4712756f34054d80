/*
 * Maps fixed (area, code) pairs to user-facing issue descriptions, and checks and orders dotted
 * version strings. Lookups use case-sensitive tuple equality, and a null area or code counts as
 * unknown instead of throwing.
 */
using System.Text.RegularExpressions;

namespace EvriTor.Contracts;

public static class AppIssueCatalog
{
    private static readonly Dictionary<(string Area, string Code), string> Issues = new()
    {
        [("playback", "media_open_failed")] = "A video could not be opened for playback.",
        [("export", "export_failed")] = "An export did not finish.",
        [("recording", "import_failed")] = "A recording could not be imported.",
        [("analysis", "analysis_failed")] = "Clip analysis did not finish.",
        [("capture", "capture_failed")] = "Capture did not start or stopped unexpectedly.",
        [("app", "app_crash")] = "The app closed unexpectedly."
    };
    /// <summary>
    /// Allows two to four numeric parts of up to nine digits each, so every part fits an int in
    /// Parts, plus optional prerelease and build tags; \z rejects a trailing newline.
    /// </summary>
    private static readonly Regex VersionFormat = new(
        @"^[0-9]{1,9}(\.[0-9]{1,9}){1,3}(-[0-9A-Za-z.-]{1,32})?(\+[0-9A-Za-z.-]{1,32})?\z",
        RegexOptions.CultureInvariant);

    public static bool IsKnown(string area, string code) =>
        area is not null && code is not null && Issues.ContainsKey((area, code));
    public static string Description(string area, string code) =>
        IsKnown(area, code) ? Issues[(area, code)] : throw new ArgumentException("Unknown app issue.");
    public static bool IsValidVersion(string version) =>
        version is { Length: <= 64 } && VersionFormat.IsMatch(version);

    public static int CompareVersions(string left, string right)
    {
        var (leftCore, leftPre) = Parts(left);
        var (rightCore, rightPre) = Parts(right);
        for (var i = 0; i < Math.Max(leftCore.Length, rightCore.Length); i++)
        {
            // Missing core parts count as zero, so "1.2" equals "1.2.0".
            var part = (i < leftCore.Length ? leftCore[i] : 0).CompareTo(i < rightCore.Length ? rightCore[i] : 0);
            if (part != 0) return part;
        }
        // A lone prerelease tag sorts lower: "1.2-beta" against "1.2" gives 0 - 1 = -1; two tags
        // compare ordinally.
        return leftPre is null || rightPre is null ? (leftPre is null ? 1 : 0) - (rightPre is null ? 1 : 0) : Math.Sign(string.CompareOrdinal(leftPre, rightPre));
    }

    private static (int[] Core, string? Prerelease) Parts(string version)
    {
        // Build metadata after '+' is cut off first, so it never affects ordering.
        var noBuild = version.Split('+')[0];
        var dash = noBuild.IndexOf('-');
        var core = dash < 0 ? noBuild : noBuild[..dash];
        return (core.Split('.').Select(int.Parse).ToArray(), dash < 0 ? null : noBuild[(dash + 1)..]);
    }
}
