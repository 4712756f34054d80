using System.Text.Json;
using EvriTor.Contracts;
using EvriTor.Core.AdminRunner;

namespace EvriTor.Tests.Admin;

public sealed class WorkerConfigurationTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("evritor-worker-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    static async Task<string> RefusedAsync(Func<Task> action) => (await Assert.ThrowsAsync<WorkerException>(action)).Code;

    [Fact]
    public async Task WorkerSettingsAreKeptPrivatelyApartFromTheRepositories()
    {
        var codex = Path.Combine(root, "codex");
        File.WriteAllText(codex, "");
        var app = Directory.CreateDirectory(Path.Combine(root, "src", "app")).FullName;
        var state = Path.Combine(root, "src", "app-state");
        var configuration = new WorkerConfiguration(codex, new() { ["app"] = app });

        await configuration.SaveAsync(state, default);
        var loaded = await WorkerConfiguration.LoadAsync(state, default);
        Assert.Equal((codex, app), (loaded.CodexExecutable, loaded.Repositories["app"]));
        using (var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(state, "worker.json"))))
            Assert.Equal(app, saved.RootElement.GetProperty("repositories").GetProperty("app").GetString());
        Assert.Equal((UnixFileMode)0b111_000_000, File.GetUnixFileMode(state));
        Assert.Equal((UnixFileMode)0b110_000_000, File.GetUnixFileMode(Path.Combine(state, "worker.json")));

        Assert.Equal("invalid_input", await RefusedAsync(() => configuration.SaveAsync("relative/state", default)));
        Assert.Equal("invalid_repository", await RefusedAsync(() => configuration.SaveAsync(Path.Combine(app, "state"), default)));
        Assert.Equal("invalid_repository", await RefusedAsync(() => configuration.SaveAsync(Path.Combine(root, "src"), default)));
        Assert.Equal("invalid_input", await RefusedAsync(() => (configuration with { Repositories = new() { ["docs"] = app } }).SaveAsync(state, default)));
        Assert.Equal("invalid_input", await RefusedAsync(() => (configuration with { CodexExecutable = Path.Combine(root, "missing") }).SaveAsync(state, default)));
        // A folder that holds something else is never taken over.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "other")).FullName, "notes.txt"), "");
        Assert.Equal("invalid_input", await RefusedAsync(() => configuration.SaveAsync(Path.Combine(root, "other"), default)));

        foreach (var content in new[] { "null", "{", new string(' ', 16 * 1024) + "{}" })
        {
            File.WriteAllText(Path.Combine(state, "worker.json"), content);
            Assert.Equal("invalid_input", await RefusedAsync(() => WorkerConfiguration.LoadAsync(state, default)));
        }
        var linked = Directory.CreateDirectory(Path.Combine(root, "linked")).FullName;
        File.CreateSymbolicLink(Path.Combine(linked, "worker.json"), Path.Combine(state, "worker.json"));
        Assert.Equal("invalid_input", await RefusedAsync(() => WorkerConfiguration.LoadAsync(linked, default)));
    }

    [Fact]
    public async Task OffMacOsTheWorkerHasNoIsolationProbeAndNoCredentialStore()
    {
        var report = await WorkerHostVerifier.VerifyAsync(Path.Combine(root, "codex"), root, default);
        Assert.Equal((false, false, false, "This version has only a macOS isolation probe; this host is not verified."),
            (report.CanExecute, report.InsideReadWrite, report.NetworkDenied, report.Limitation));
        Assert.Empty(Directory.GetFileSystemEntries(root));

        Assert.Equal("invalid_input", Assert.Throws<WorkerException>(() => new WorkerEnrollmentStore("state")).Code);
        var store = new WorkerEnrollmentStore(root);
        Assert.Equal("credential_store_unavailable", Assert.Throws<WorkerException>(store.Load).Code);
        Assert.Equal("credential_store_unavailable", Assert.Throws<WorkerException>(() => store.Save(new WorkerEnrollment("device-1", "token"))).Code);
    }
}
