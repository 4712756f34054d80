/*
 * Verifies that EditorTelemetrySession turns editor actions into events on ProductTelemetry's
 * EditorEventSink, each tagged with a stage and a session id. In this run, opening a recording
 * starts a session, a repeated open or trim in one session is not reported again, and an export
 * reports one outcome. The final asserts pin the exact stage order and the sizes of the three
 * sessions.
 */
using EvriTor.Core.Telemetry;

namespace EvriTor.Tests.Services;

public sealed class EditorTelemetryTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("evritor-editor-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task EachEditorSessionReportsItsStagesOnceAndInOrder()
    {
        var identity = new TelemetryIdentitySource();
        identity.Set(new("firebase-1", false));
        // An identity is set, so events reach the sink until it is cleared below.
        var telemetry = new ProductTelemetry(new TelemetryStore(Path.Combine(directory, "telemetry.sqlite")), identity, "1.0.0");
        List<(string Stage, string Session)> seen = [];
        telemetry.EditorEventSink = (item, _) =>
        {
            Assert.Equal("recording", item.Properties["editor"]);
            seen.Add(((string)item.Properties["stage"]!, (string)item.Properties["session_id"]!));
            return Task.CompletedTask;
        };
        var editor = new EditorTelemetrySession(telemetry, EditorSurface.Recording);

        // A trim before any recording is open reports nothing.
        await editor.TrimChangedAsync();
        // An imported recording keeps the import's session when it opens.
        await editor.BeginImport().TrackAsync(() => Task.FromResult("recording-1"), id => id);
        await editor.OpenedAsync("recording-1");
        // Opening the same recording again and the second trim add no events.
        await editor.OpenedAsync("recording-1");
        await editor.TrimChangedAsync();
        await editor.TrimChangedAsync();
        var export = editor.BeginExport("recording-1");
        await export.CompletedAsync();
        // After CompletedAsync, FailedAsync on the same export adds nothing.
        await export.FailedAsync();
        // Another recording is another session.
        await editor.OpenedAsync("recording-2");
        // The thrown exception is rethrown and reported as export_failed; the cancellation below
        // is reported as "cancelled".
        await Assert.ThrowsAsync<IOException>(() => editor.BeginExport("recording-2").TrackAsync<int>(() => throw new IOException()));
        await Assert.ThrowsAsync<OperationCanceledException>(() => editor.BeginExport("recording-2").TrackAsync<int>(() => throw new OperationCanceledException()));
        // Only this import's import_started appears, in a session of its own.
        await editor.BeginImport().FailedAsync();
        // With no identity, the later open and trim are not reported.
        identity.Set(null);
        await editor.OpenedAsync("recording-3");
        await editor.TrimChangedAsync();
        await editor.DrainAsync();

        Assert.Equal(["import_started", "import_completed", "editor_opened", "trim_changed", "export_started", "export_completed",
            "editor_opened", "export_started", "export_failed", "export_started", "cancelled", "import_started"], seen.Select(item => item.Stage));
        Assert.Equal([6, 5, 1], seen.GroupBy(item => item.Session).Select(group => group.Count()));
    }
}
