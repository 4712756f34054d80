/*
 * Builds per-user file and folder paths under one app root inside a given local application data
 * folder. The root is fixed when the object is built, and each other path is combined from it on
 * every read without creating anything on disk.
 */
namespace EvriTor.Core;

/// <summary>Per-user data roots (private install). Under %LocalAppData%\EvriTor.Preview.</summary>
public sealed class AppPaths
{
    /// <summary>Folder name under LocalAppData (explicit preview flavor).</summary>
    public const string AppIdentity = "EvriTor.Preview";

    public AppPaths(string localAppData)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(localAppData);
        // GetFullPath resolves a relative argument against the current working directory before
        // the identity folder is appended.
        Root = System.IO.Path.Combine(System.IO.Path.GetFullPath(localAppData), AppIdentity);
    }

    public string Root { get; }

    public string SettingsFile => System.IO.Path.Combine(Root, "settings.json");

    public string CueSounds => System.IO.Path.Combine(Root, "Sounds");

    public string Library => System.IO.Path.Combine(Root, "Library");

    public string Logs => System.IO.Path.Combine(Root, "Logs");

    public static AppPaths ForCurrentUser() =>
        new(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
}
