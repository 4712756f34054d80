/*
 * Checks how ClipRatings saves a star rating through AccountRecordsClient to a fake HTTP service,
 * and which state it records. RatingService asserts each request's method, path and bearer token,
 * keeps the JSON body, and answers with the next revision or a 409 carrying the account's current
 * rating. Tests switch Current and Offline between calls to produce saved, conflict and pending
 * results.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using EvriTor.Core.Accounts;
using EvriTor.Core.Clips;

namespace EvriTor.Tests.Clips;

public sealed class ClipRatingsTests : IDisposable
{
    private const string Account = "account-1";
    private static readonly string ClipId = Guid.NewGuid().ToString("D");
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-ratings-").FullName;
    private readonly RatingService service = new();
    private readonly ClipRatings ratings;

    public ClipRatingsTests()
    {
        // The token callback always returns the same account and id token, which RatingService
        // checks in the Authorization header.
        var client = new AccountRecordsClient(new HttpClient(service), _ => Task.FromResult(new BackendAccess(Account, "id-token")));
        ratings = new ClipRatings(Path.Combine(directory, "ratings.db"), client);
        ratings.Initialize();
    }

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task AnAcceptedPutIsSaved()
    {
        var state = await ratings.SetAsync(Account, ClipId, 4);

        Assert.Equal(new RatingState(4, "saved", null), state);
        var put = Assert.Single(service.Puts);
        // A first rating for the clip is sent against revision 0.
        Assert.Equal((0L, 4), (put.GetProperty("expectedRevision").GetInt64(), put.GetProperty("stars").GetInt32()));
    }

    [Fact]
    public async Task AConflictIsRecordedAndTheNextChoiceIsSentAgainstTheAccountRevision()
    {
        service.Current = (2, 7);
        // The conflict keeps the chosen 4 stars locally and reports the account's 2 stars.
        Assert.Equal(new RatingState(4, "conflict", 2), await ratings.SetAsync(Account, ClipId, 4));

        service.Current = null;
        Assert.Equal(new RatingState(3, "saved", null), await ratings.SetAsync(Account, ClipId, 3));
        // The next choice is sent against revision 7 from the conflict answer, and the service
        // accepts it.
        Assert.Equal(7, service.Puts[^1].GetProperty("expectedRevision").GetInt64());
    }

    [Fact]
    public async Task AnUnreachableServiceLeavesTheChangePending()
    {
        service.Offline = true;
        // A network failure keeps the 5 stars locally as pending.
        Assert.Equal(new RatingState(5, "pending", null), await ratings.SetAsync(Account, ClipId, 5));
    }

    /// <summary>Answers rating puts: accepted at the next revision, or 409 with the account's current value.</summary>
    private sealed class RatingService : HttpMessageHandler
    {
        public List<JsonElement> Puts { get; } = [];
        public (int Stars, long Revision)? Current { get; set; }
        public bool Offline { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Offline) throw new HttpRequestException("offline");
            Assert.Equal(HttpMethod.Put, request.Method);
            Assert.Equal("/v1/clip-ratings/" + ClipId, request.RequestUri!.AbsolutePath);
            Assert.Equal("Bearer id-token", request.Headers.Authorization!.ToString());
            // Clone gives an element that no longer depends on the parsed document.
            var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
            Puts.Add(body);
            object answer = Current is { } current
                ? new { code = "revision_conflict", currentRating = new { stars = current.Stars, revision = current.Revision } }
                : new { stars = body.GetProperty("stars").GetInt32(), revision = body.GetProperty("expectedRevision").GetInt64() + 1 };
            var status = Current is null ? HttpStatusCode.OK : HttpStatusCode.Conflict;
            var json = JsonSerializer.Serialize(answer);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }
}
