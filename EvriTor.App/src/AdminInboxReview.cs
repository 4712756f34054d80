using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvriTor.Core.Accounts;
using EvriTor.Core.Highlights;

namespace EvriTor.App;

/// <summary>
/// Local-only Inbox review backed by an isolated loopback service.
/// </summary>
internal sealed record AdminInboxReview(string Endpoint, string DataRoot, bool RunChecks = false)
{
    internal const string Owner = "native-smoke-test";
    internal static bool OfflineForChecks { get; set; }

    internal static AdminInboxReview Load(string path)
    {
        var full = Path.GetFullPath(path);
        var raw = JsonSerializer.Deserialize<AdminInboxReview>(File.ReadAllText(full))
            ?? throw new InvalidDataException("Missing local review configuration.");
        if (!Uri.TryCreate(raw.Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp
            || uri.Host != "127.0.0.1" || uri.Port <= 0 || uri.AbsolutePath != "/" || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new InvalidDataException("Local review requires a loopback-only endpoint.");
        }
        var root = Path.GetFullPath(raw.DataRoot);
        // The appended separator makes the folder itself, or a sibling like C:\rx beside
        // C:\r\review.json, fail the check; case is ignored.
        if (!root.StartsWith(Path.GetDirectoryName(full)! + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Local review requires its own isolated profile beside the configuration.");
        return raw with { DataRoot = root };
    }

    /// <summary>
    /// Skips any sign-in and hands back the fixed local identity, unless already cancelled.
    /// </summary>
    internal static Task<BackendAccess> Access(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(new BackendAccess(Owner, "local-review-owner"));
    }

    internal HttpClient CreateClient()
        => new(new Transport(new Uri(Endpoint))) { Timeout = Timeout.InfiniteTimeSpan };

    internal static HttpClient BlockAccounts() => new(new NoAccounts());

    private sealed class NoAccounts : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => throw new HttpRequestException("Account sign-in is disabled in local review. This session uses only its local test identity.");
    }

    private sealed class Transport(Uri origin) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Both the configuration's RunChecks and the static flag must be set to simulate an
            // outage.
            if (App.InboxReview?.RunChecks == true && OfflineForChecks)
                throw new HttpRequestException("Local test connection failure.");
            var destination = request.RequestUri!;
            // Because && binds first, a request passes only with the service's scheme, host and
            // port and a path of /health or under /v1/.
            if (destination.GetLeftPart(UriPartial.Authority) != HostedAnalysisClient.Service.GetLeftPart(UriPartial.Authority)
                || !destination.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal) && destination.AbsolutePath != "/health")
                throw new HttpRequestException("Local review blocks external requests.");
            request.RequestUri = new Uri(origin, destination.PathAndQuery);
            return base.SendAsync(request, token);
        }
    }
}
