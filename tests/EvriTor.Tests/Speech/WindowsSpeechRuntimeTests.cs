/*
 * Checks which runtime versions count as installed, which setup exit codes pass, and that
 * `EnsureAsync` throws `PlatformNotSupportedException` without creating its download folder.
 */
using EvriTor.Core.Speech;

namespace EvriTor.Tests.Speech;

public sealed class WindowsSpeechRuntimeTests
{
    [Fact]
    public async Task TheRuntimeCountsOnlyAsAGoodInstallAndIsNeverFetchedOffWindows()
    {
        // The cutoff is 14.51.36247, so 14.51.36246.9 fails while 14.51.36247 and any 15.x pass.
        Assert.Equal([false, true, true], new[] { new Version(14, 51, 36246, 9), new Version(14, 51, 36247), new Version(15, 0) }.Select(WindowsSpeechRuntime.SupportsVersion));
        WindowsSpeechRuntime.ValidateResult(0, true);
        // Exit code 1638 passes like 0, but 3010 asks for a restart, and 1603 or a false second
        // argument fails.
        WindowsSpeechRuntime.ValidateResult(1638, true);
        Assert.StartsWith("Windows needs a restart", Assert.Throws<IOException>(() => WindowsSpeechRuntime.ValidateResult(3010, true)).Message);
        Assert.StartsWith("Windows runtime setup did not complete.", Assert.Throws<IOException>(() => WindowsSpeechRuntime.ValidateResult(0, false)).Message);
        Assert.StartsWith("Windows runtime setup did not complete.", Assert.Throws<IOException>(() => WindowsSpeechRuntime.ValidateResult(1603, true)).Message);

        // A fresh GUID name means an earlier run cannot leave this folder behind.
        var downloads = Path.Combine(Path.GetTempPath(), "evritor-runtime-" + Guid.NewGuid().ToString("N"));
        Assert.False(WindowsSpeechRuntime.IsReady);
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => WindowsSpeechRuntime.EnsureAsync(downloads, null, default));
        Assert.False(Directory.Exists(downloads));
    }
}
