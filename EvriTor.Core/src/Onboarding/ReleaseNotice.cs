namespace EvriTor.Core.Onboarding;

/// <summary>
/// Shows the first-run onboarding once after upgrading into a release that adds a
/// required capability. The marker is deliberately host-owned and is never written
/// after the welcome dialog closes; Not now simply appears again next time.
/// </summary>
public static class ReleaseNotice
{
    public const string Version = "0.19.0";
    private const string Marker = "whats-new-0.19.0.seen";

    /// <summary>
    /// Returns true only for an existing install with no marker, so the notice is shown once per
    /// upgrade.
    /// </summary>
    public static bool Prepare(string root, string version)
    {
        // Other versions never show this notice.
        if (!string.Equals(version, Version, StringComparison.Ordinal)) return false;
        try
        {
            // The host writes its first launch log before WinUI can show this notice.
            // The marker must therefore be recognized even when the directory already
            // contains diagnostic files. Mark only existing installs; never gate a
            // clean install or an unopened file behind the release notice.
            if (File.Exists(Path.Combine(root, Marker))) return false;
            var exists = Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any();
            // A fresh or empty directory is claimed at once so a new user never gets the upgrade
            // notice.
            if (!exists) TryClaim(root, version);
            return exists;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// CreateNew fails if the marker exists, so only the first caller gets true.
    /// </summary>
    public static bool TryClaim(string root, string version)
    {
        if (!string.Equals(version, Version, StringComparison.Ordinal)) return false;
        try
        {
            Directory.CreateDirectory(root);
            using var _ = new FileStream(Path.Combine(root, Marker), FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
