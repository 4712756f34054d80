namespace EvriTor.App;
using System.Text.Json;
using System.IO;
using EvriTor.Core.Telemetry;
internal static class EditorTelemetryIntegrationChecks {
    internal static async Task Verify(string surface, string directory, params string[] required) {
        var store = new TelemetryStore(Path.Combine(App.Paths.Root, "telemetry.sqlite"));
        TelemetryEvent[] events = [];
        var end = DateTimeOffset.UtcNow.AddSeconds(10);
        while (true) {
            events = store.Events().Where(e => e.Name == "editor_action" && e.Properties["editor"].ToString() == surface).ToArray();
            if (required.All(stage => events.Any(e => e.Properties["stage"].ToString() == stage))) break;
            if (DateTimeOffset.UtcNow > end) throw new IOException("Real editor actions did not emit the required safe editor stages: " + string.Join(",", required.Where(stage => !events.Any(e => e.Properties["stage"].ToString() == stage))));
            await Task.Delay(100);
        }
        string[] allowed = ["stage", "editor", "session_id", "operation_id", "schema_version", "app_version", "app_generation", "is_test", "environment"];
        if (events.Any(e => e.Properties.Keys.Any(k => !allowed.Contains(k)) || e.Properties["is_test"].ToString() != "True" && e.Properties["is_test"].ToString() != "true")) throw new IOException("Editor telemetry included unexpected fields or live traffic.");
        await File.WriteAllTextAsync(Path.Combine(directory, "editor-telemetry.json"), JsonSerializer.Serialize(new { realTests = true, realEvents = true, untouchedOriginalVerified = false, editor = surface, events = events.GroupBy(e => e.Properties["stage"].ToString()).ToDictionary(g => g.Key, g => g.Count()) }));
    }
}
