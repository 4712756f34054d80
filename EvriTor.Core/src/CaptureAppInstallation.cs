using EvriTor.Core.Obs;

namespace EvriTor.Core;

/// <summary>
/// One installed capture app. Streamlabs keeps its own settings, so its ConfigDirectory is empty.
/// </summary>
public sealed record CaptureAppInstallation(CaptureAppKind App, string Executable, string ConfigDirectory, bool Portable = false)
{
    public static CaptureAppInstallation FromObs(ObsInstallation installation) =>
        new(CaptureAppKind.Obs, installation.Executable, installation.ConfigDirectory, installation.Portable);

    /// <summary>
    /// Looks in the default install folder under both names the app has shipped with; the same
    /// file found twice yields one entry.
    /// </summary>
    public static IReadOnlyList<CaptureAppInstallation> DetectStreamlabs()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Streamlabs OBS");
        string[] candidates = [Path.Combine(folder, "Streamlabs OBS.exe"), Path.Combine(folder, "Streamlabs Desktop.exe")];
        return [.. candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Select(path => new CaptureAppInstallation(CaptureAppKind.Streamlabs, path, "", false))];
    }

    public ObsInstallation AsObs() => new(Executable, ConfigDirectory, Portable);
}
