/*
 * Makes sure the C++ runtime DLLs that local speech needs are in the Windows system folder at a
 * minimum version. It installs them when they are missing or too old. It downloads a pinned
 * installer, giving the expected size and SHA-256, then runs it elevated and quietly. It checks
 * the system folder again and turns the exit code and that result into success or an IOException.
 * The check result is cached in ready, and EnsureAsync refreshes it.
 */
using System.Diagnostics;

namespace EvriTor.Core.Speech;

public static class WindowsSpeechRuntime
{
    public const long DownloadBytes = 18_731_856;
    public const string Sha256 = "843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C";
    public const string Url = "https://download.visualstudio.microsoft.com/download/pr/ebdab8e5-1d7b-4d9f-a11b-cbb1720c3b12/" +
        "843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C/VC_redist.x64.exe";

    private static bool? ready;

    /// <summary>
    /// Computed once on first read; later changes show up only after EnsureAsync re-checks.
    /// </summary>
    public static bool IsReady => ready ??= CheckInstalled();

    /// <summary>
    /// 14.51.36247.0 passes, while 14.51.36246.9 or 14.50.x fail.
    /// </summary>
    public static bool SupportsVersion(Version version) => version >= new Version(14, 51, 36247);

    private static bool CheckInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var names = new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" };
        // All three DLLs must exist, but only the version of msvcp140.dll is compared.
        if (names.Any(name => !File.Exists(Path.Combine(system, name)))) return false;
        var version = FileVersionInfo.GetVersionInfo(Path.Combine(system, "msvcp140.dll"));
        return SupportsVersion(new Version(version.FileMajorPart, version.FileMinorPart,
            version.FileBuildPart, version.FilePrivatePart));
    }

    // Runtime 14.51.36247 checksum:
    // https://download.visualstudio.microsoft.com/download/pr/ebdab8e5-1d7b-4d9f-a11b-cbb1720c3b12/843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C/VC_redist.x64.exe
    // SHA-256: 843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C
    public static async Task EnsureAsync(string downloadDirectory, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Skips the cache, since the runtime may have been installed since IsReady was first read.
        ready = CheckInstalled();
        if (ready.Value) return;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Local speech requires Windows x64.");
        Directory.CreateDirectory(downloadDirectory);
        // A random name per call keeps concurrent or leftover downloads from colliding.
        var installer = Path.Combine(downloadDirectory, "vc-redist-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            progress?.Report("Downloading Microsoft's Windows runtime · 19 MB. Windows may ask for permission to install it.");
            await SpeechTools.DownloadAsync(Url, installer, DownloadBytes, Sha256, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Installing Microsoft's Windows runtime. Finish any Windows permission prompt…");
            // Shell execute with the runas verb asks Windows for elevation, which is why the user
            // may see a permission prompt.
            using var process = Process.Start(new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "/install /quiet /norestart",
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new IOException("Windows runtime setup did not start.");
            // The installer is awaited without the caller's token so setup is never abandoned
            // midway; cancellation is honoured only afterwards.
            await process.WaitForExitAsync(CancellationToken.None);
            ready = CheckInstalled();
            // Validation runs before the cancellation check so a failed install reports its own
            // error.
            ValidateResult(process.ExitCode, ready.Value);
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // The installer is removed whether setup succeeded, failed or was cancelled.
            if (File.Exists(installer)) File.Delete(installer);
        }
    }

    public static void ValidateResult(int exitCode, bool installed)
    {
        // A restart-required code fails even when the DLLs already look installed.
        if (exitCode == 3010)
            throw new IOException("Windows needs a restart to finish runtime setup. Restart, then enable local speech again.");
        // Exit codes 0 and 1638 are accepted, but only when the fresh check also finds a supported
        // runtime.
        if ((exitCode != 0 && exitCode != 1638) || !installed)
            throw new IOException("Windows runtime setup did not complete. Retry and allow the Windows permission prompt.");
    }
}
