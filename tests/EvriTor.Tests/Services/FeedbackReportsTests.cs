/*
 * Checks FeedbackReports, which keeps per-owner drafts and sent reports in a SQLite library and
 * submits them through AccountRecordsClient. The handler takes PUTs whose last path segment is the
 * submission id and answers 503 while offline is set. A failed send keeps the draft and the unsent
 * state. The retry goes to the same path, so the report is accepted once and then listed as sent.
 */
using System.Net;
using EvriTor.Contracts;
using EvriTor.Core.Accounts;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>FeedbackReports over AccountRecordsClient with backend access, as MainWindow builds them.</summary>
public sealed class FeedbackReportsTests : IDisposable
{
    const string Owner = "firebase-1";
    readonly string directory = Directory.CreateTempSubdirectory("evritor-feedback-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task AReportThatFailedIsResentUnderItsIdAndThenListedAsSent()
    {
        var accepted = new Dictionary<string, SubmitFeedback>();
        var offline = true;
        var service = new ServiceHandler(request =>
        {
            Assert.Equal(("PUT", "Bearer id-token"), (request.Method.Method, request.Auth));
            // While offline, the service answers 503 with code "busy", which becomes the
            // exception's Code.
            if (offline) return Json(new ApiError("busy"), HttpStatusCode.ServiceUnavailable);
            // The submission id is the last path segment, so repeated sends of one id share a key.
            var id = request.Uri.Segments[^1];
            accepted[id] = new(request.Json.GetProperty("category").GetString()!, request.Json.GetProperty("description").GetString()!, "1.2.3");
            return Json(new FeedbackReceipt(id, "accepted", DateTimeOffset.UtcNow));
        });
        var feedback = new FeedbackReports(Path.Combine(directory, "library.sqlite"), new AccountRecordsClient(new HttpClient(service), _ => Task.FromResult(new BackendAccess(Owner, "id-token"))));
        feedback.Initialize();
        var draft = new FeedbackDraft("bug", "Export stops at 99%", false);
        feedback.SaveDraft(Owner, draft, "1.2.3");

        var failure = await Assert.ThrowsAsync<AccountRecordsException>(() => feedback.SendAsync(Owner, draft, "1.2.3"));
        // After the failure the report is still unsent and the saved draft is unchanged.
        Assert.Equal(("busy", true, draft), (failure.Code, feedback.HasUnsent(Owner), feedback.Draft(Owner)));

        offline = false;
        var receipt = await feedback.SendAsync(Owner, draft, "1.2.3");
        // The retry reused the submission id claimed before the first attempt, so the service stores the report once.
        Assert.Equal(2, service.Requests.Count);
        // Both attempts used one path, and so one submission id.
        Assert.Single(service.Requests.Select(request => request.Path).Distinct());
        Assert.Equal((receipt.SubmissionId, "bug"), (feedback.Sent(Owner).Single().Id, accepted.Single().Value.Category));
        // A successful send clears the draft and the unsent flag.
        Assert.Equal((false, null), (feedback.HasUnsent(Owner), feedback.Draft(Owner)));
    }
}
