namespace EvriTor.Core;

/// <summary>
/// Best-effort removal of scratch files and folders from finally blocks. A file still held open,
/// for example after a cancelled ffmpeg run, must not skip the release that follows or hide the
/// original error.
/// </summary>
public static class ScratchCleanup
{
    public static void DeleteDirectory(string? directory)
    {
        try { if (directory is not null && Directory.Exists(directory)) Directory.Delete(directory, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void DeleteFile(string? path)
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
