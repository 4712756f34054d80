/*
 * Describes a stored recording. Name takes the file-name part of Path.
 */
namespace EvriTor.Core.Highlights;

public sealed record Recording(string Id, string Path, double Duration, string Identity, string Results)
{
    public string Name => System.IO.Path.GetFileName(Path);
}
