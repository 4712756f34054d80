/*
 * Resolves telemetry settings from environment variables, a JSON file or assembly metadata.
 * Returns null whenever telemetry is disabled or the settings fail validation. Load checks the
 * disable flag first. Next come environment values when the confirmation flag is "1", then a
 * config file, then the built-in settings.
 */
namespace EvriTor.Core.Telemetry;

using System.Reflection;

public sealed record TelemetryConfiguration(int ProjectId, string Host, string ProjectToken, string? TestId = null)
{
   public const int ConfirmedProjectId = 123456;
   public const string HostMetadata = "EvriTorPostHogHost";
   public const string TokenMetadata = "EvriTorPostHogToken";
   /// <summary>
   /// A test id counts only if TelemetryIdentity.ForDevelopment accepts it.
   /// </summary>
   public bool IsTest => TelemetryIdentity.ForDevelopment(TestId) is not null;
   public static TelemetryConfiguration? BuiltIn(System.Reflection.Assembly assembly)
   {
      // ToDictionary throws if the assembly carries the same metadata key twice.
      var metadata = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().ToDictionary(item => item.Key, item => item.Value);
      var host = metadata.GetValueOrDefault(HostMetadata);
      var token = metadata.GetValueOrDefault(TokenMetadata);
      // Both values must be non-empty. The project id is always the confirmed constant.
      return host is { Length: > 0 } && token is { Length: > 0 } ?
         new TelemetryConfiguration(ConfirmedProjectId, host, token) : null;
   }
   public static TelemetryConfiguration? Load(string path, Func<string, string?> environment, TelemetryConfiguration? builtIn = null)
   {
      if (environment("EVRITOR_TELEMETRY_DISABLED") == "1")
         return null;
      try
      {
         TelemetryConfiguration? loaded = environment("EVRITOR_POSTHOG_PROJECT_CONFIRMED") == "1"
            ? new(ConfirmedProjectId, environment("EVRITOR_POSTHOG_HOST") ?? "", environment("EVRITOR_POSTHOG_PROJECT_TOKEN") ?? "", environment("EVRITOR_TELEMETRY_TEST_ID"))
            : File.Exists(path) && new FileInfo(path).Length <= 8192
               ? System.Text.Json.JsonSerializer.Deserialize<TelemetryConfiguration>(File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               : builtIn;
         // Rejects a null result, any other project id, and a test id that is not a valid
         // development id.
         if (loaded?.ProjectId != ConfirmedProjectId || (loaded.TestId is not null && !loaded.IsTest))
            return null;
         using var check = new HttpClient();
         // Builds a transport only to reuse its host and token checks. A bad value throws an
         // exception that is caught below and turned into null.
         _ = new PostHogTransport(check, new Uri(loaded.Host), loaded.ProjectToken);
         return loaded;
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or UriFormatException)
      { return null; }
   }
}
