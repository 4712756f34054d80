namespace EvriTor.Core.Clips;

public static class ClipFiles
{
    /// <summary>
    /// Copies a Library clip to a chosen file. The copy may never replace the clip itself or the
    /// original replay it was imported from, and the destination only ever names a complete copy.
    /// </summary>
    public static async Task SaveCopyAsync(string file, string destination, string? source)
    {
        var target = Path.GetFullPath(destination);
        if (Same(target, file) || source is not null && Same(target, source))
            throw new IOException("Choose another file. A copy can't replace the clip or its original replay.");
        var temporary = target + ".partial";
        try
        {
            await using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await input.CopyToAsync(output);
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static bool Same(string path, string other) =>
        string.Equals(path, Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);
}
