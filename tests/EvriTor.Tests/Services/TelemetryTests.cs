/*
 * Tests ProductTelemetry against a ServiceHandler that stands in for PostHog, configured from a
 * posthog.json written in the temp folder. Delivery outcomes are recorded as receipts in a SQLite
 * TelemetryStore, and the returned HTTP status can be changed per test through the status field.
 * The tests cover deduplicated feature events, retention of failed sends, the Pro interest states,
 * and crash reports recovered from an unclean exit marker.
 */
using System.Net;
using EvriTor.Core.Telemetry;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>ProductTelemetry with its local receipts and PostHogTransport, configured from posthog.json as MainWindow does.</summary>
public sealed class TelemetryTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("evritor-telemetry-").FullName;
    readonly TelemetryIdentitySource identity = new();
    readonly TelemetryStore receipts;
    readonly ProductTelemetry telemetry;
    readonly ServiceHandler posthog;
    HttpStatusCode status = HttpStatusCode.OK;

    public TelemetryTests()
    {
        var settings = Path.Combine(directory, "posthog.json");
        File.WriteAllText(settings, """{"projectId":123456,"host":"https://eu.posthog.example","projectToken":"phc_project"}""");
        var configuration = TelemetryConfiguration.Load(settings, _ => null)!;
        posthog = new(request =>
        {
            // Every request in these tests must go to the ingestion path under the configured host
            // and carry the project token as api_key in its body.
            Assert.Equal(("https://eu.posthog.example/i/v0/e/", "phc_project"), (request.Uri.ToString(), request.Json.GetProperty("api_key").GetString()));
            return new(status);
        });
        receipts = new(Path.Combine(directory, "telemetry.sqlite"));
        telemetry = new(receipts, identity, "1.2.3", new PostHogTransport(new HttpClient(posthog), new(configuration.Host), configuration.ProjectToken));
        identity.Set(new("firebase-1", false));
    }

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task EventsAreDeliveredOnceAndUndeliveredOnesKept()
    {
        await telemetry.RecordingHighlightsStartedAsync("analysis-1");
        // The same analysis id recorded twice produces a single request, which Single() on the
        // next line enforces.
        await telemetry.RecordingHighlightsStartedAsync("analysis-1");
        var sent = posthog.Requests.Single().Json;
        Assert.Equal(("feature_used", "firebase-1", "recording_highlights", "1.2.3"), (sent.GetProperty("event").GetString(), sent.GetProperty("distinct_id").GetString(),
            sent.GetProperty("properties").GetProperty("feature").GetString(), sent.GetProperty("properties").GetProperty("app_version").GetString()));
        Assert.Equal(0, receipts.UndeliveredCount());

        status = HttpStatusCode.ServiceUnavailable;
        await telemetry.AnalysisLimitReachedAsync();
        Assert.Equal((1, 2), (receipts.UndeliveredCount(), receipts.Events().Count));
        Assert.EndsWith("failed:http_503", telemetry.LastStatus);
    }

    [Fact]
    public async Task ProInterestIsPendingUntilTheSameEventIsDelivered()
    {
        status = HttpStatusCode.BadGateway;
        // With the endpoint failing and nothing expressed yet, interest reads as Unavailable.
        // Expressing it while the send fails gives Pending.
        Assert.Equal(ProInterestState.Unavailable, await telemetry.ProInterestAsync());
        Assert.Equal(ProInterestState.Pending, await telemetry.ExpressProInterestAsync());

        status = HttpStatusCode.OK;
        Assert.Equal(ProInterestState.Delivered, await telemetry.ExpressProInterestAsync());
        Assert.Equal(ProInterestState.Delivered, await telemetry.ExpressProInterestAsync());
        Assert.Equal(ProInterestState.Delivered, await telemetry.ProInterestAsync());
        // The undelivered event was resent under its own id, and a delivered one is not sent again.
        Assert.Equal(2, posthog.Requests.Count);
        // Both requests carry the same uuid, because the pending event was resent rather than
        // recreated.
        Assert.Single(posthog.Requests.Select(request => request.Json.GetProperty("uuid").GetString()).Distinct());

        identity.Set(null);
        // With no identity, interest is Unavailable even though it was delivered before.
        Assert.Equal(ProInterestState.Unavailable, await telemetry.ProInterestAsync());
    }

    [Fact]
    public async Task AnUncleanExitIsReportedOnceAndACleanOneNot()
    {
        var crashes = Path.Combine(directory, "Crashes");
        new CrashReports(crashes).MarkRunning("1.2.2.0");
        // The next launch finds the marker left by the process that never reached MarkCleanExit.
        var next = new CrashReports(crashes);
        next.RecoverUncleanExit("1.2.3.0");
        next.MarkRunning("1.2.3.0");
        var report = Assert.Single(next.Pending());
        // The report carries the version of the run that crashed, not the version recovering it.
        Assert.Equal(("unclean_exit", "1.2.2.0"), (report.Kind, report.AppVersion));

        await telemetry.SendPendingCrashesAsync(next);
        var sent = posthog.Requests.Single().Json;
        Assert.Equal(("$exception", "1.2.2.0"), (sent.GetProperty("event").GetString(), sent.GetProperty("properties").GetProperty("app_version").GetString()));
        // Sending the report empties the pending list.
        Assert.Empty(next.Pending());

        next.MarkCleanExit();
        var third = new CrashReports(crashes);
        third.RecoverUncleanExit("1.2.3.0");
        // After MarkCleanExit, the next recovery finds no unclean exit.
        Assert.Empty(third.Pending());
    }
}
