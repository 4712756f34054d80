/*
 * Checks the two per-profile stores against a temporary profile folder. Settings go through
 * AppSettingsEditor over a SettingsStore file. Tutorial status goes through TutorialStore,
 * including the split between a new profile and an existing one. Each test gets its own temp
 * folder through the class constructor, and Dispose removes it.
 */
using EvriTor.Core;
using EvriTor.Core.Onboarding;

namespace EvriTor.Tests.Services;

/// <summary>The profile files App and MainWindow keep: settings through AppSettingsEditor and the tutorial status.</summary>
public sealed class ProfileStoresTests : IDisposable
{
    readonly AppPaths paths = new(Directory.CreateTempSubdirectory("evritor-profile-").FullName);

    /// <summary>
    /// Deletes the folder above paths.Root, recursively, with everything in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(paths.Root)!, true);

    [Fact]
    public async Task SettingsRoundTripAndAnInvalidEditIsNotSaved()
    {
        var editor = new AppSettingsEditor(new SettingsStore(paths.SettingsFile));
        await editor.LoadAsync();
        // With no settings file yet, LoadAsync yields the defaults: horizontal output, dark theme
        // and OBS as the capture app.
        Assert.Equal((StreamlabsOutputOrientation.Horizontal, AppTheme.Dark, CaptureAppKind.Obs), (editor.Current.StreamlabsOutput, editor.Current.Theme, editor.Current.CaptureApp));

        var export = Path.Combine(paths.Root, "Exports");
        await editor.UpdateAsync(current => current with { StreamlabsOutput = StreamlabsOutputOrientation.Vertical, CaptureApp = CaptureAppKind.Streamlabs, Theme = AppTheme.Light, ReplayLengthSeconds = 45, ExportFolder = export });
        var saved = editor.Current;
        await Assert.ThrowsAsync<InvalidDataException>(() => editor.UpdateAsync(current => current with { ExportFolder = "Exports" }));

        var reopened = new AppSettingsEditor(new SettingsStore(paths.SettingsFile));
        await reopened.LoadAsync();
        Assert.Equal(saved, reopened.Current);
        Assert.Equal(saved, editor.Current);
        // Enum values are written as their names, not as numbers.
        Assert.Contains("\"Light\"", await File.ReadAllTextAsync(paths.SettingsFile));
    }

    [Fact]
    public async Task TutorialStartsOnceForANewProfileAndCompletedStays()
    {
        var tutorial = new TutorialStore(paths.Root);
        await tutorial.InitializeAsync();
        Assert.Equal(TutorialStatus.Pending, await tutorial.ReadStatusAsync());
        // The automatic start can be claimed once per profile, and the second claim returns false.
        Assert.True(await tutorial.ClaimAutomaticStartAsync());
        Assert.False(await tutorial.ClaimAutomaticStartAsync());
        await tutorial.CompleteAsync();
        // Skipping after completing does not replace Completed. Initializing a fresh store on the
        // same folder also leaves it unchanged.
        await tutorial.SkipAsync();
        await new TutorialStore(paths.Root).InitializeAsync();
        Assert.Equal(TutorialStatus.Completed, await tutorial.ReadStatusAsync());

        // A profile that already holds files is an existing user's, which gets no automatic tutorial.
        var existing = Path.Combine(paths.Root, "other");
        Directory.CreateDirectory(existing);
        await File.WriteAllTextAsync(Path.Combine(existing, "settings.json"), "{}");
        var upgraded = new TutorialStore(existing);
        await upgraded.InitializeAsync();
        // A folder that already holds a settings file is marked ExistingUser, and its automatic
        // start can't be claimed.
        Assert.Equal((TutorialStatus.ExistingUser, false), (await upgraded.ReadStatusAsync(), await upgraded.ClaimAutomaticStartAsync()));
    }
}
