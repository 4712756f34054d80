namespace EvriTor.Core.AdminRunner;

public static class SafeSourceArchive
{
    /// <summary>
    /// Refuses a path when it, or any existing folder above it, is a symbolic link, junction or
    /// other reparse point, so nothing written under it can be redirected elsewhere. Parts that do
    /// not exist yet are skipped.
    /// </summary>
    public static void RejectLinkAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (new FileInfo(current).LinkTarget is not null ||
                (File.Exists(current) || Directory.Exists(current)) &&
                File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new WorkerException("unsafe_export");
        }
    }
}
