using EvriTor.Contracts;

namespace EvriTor.Tests.Admin;

public sealed class AppIssueCatalogTests
{
    [Fact]
    public void OnlyListedIssuesAndWellFormedVersionsAreReported()
    {
        Assert.True(AppIssueCatalog.IsKnown("export", "export_failed"));
        Assert.Equal([false, false, false], new[] { ("export", "media_open_failed"), ("Export", "export_failed"), (null!, "app_crash") }.Select(issue => AppIssueCatalog.IsKnown(issue.Item1, issue.Item2)));
        Assert.Equal("The app closed unexpectedly.", AppIssueCatalog.Description("app", "app_crash"));
        Assert.Throws<ArgumentException>(() => AppIssueCatalog.Description("app", "export_failed"));

        Assert.Equal([true, true, true, true], new[] { "1.2", "0.11.0", "1.2.3.4-beta.1", "1.2.3+build.5" }.Select(AppIssueCatalog.IsValidVersion));
        Assert.Equal([false, false, false, false, false, false], new[] { "1", "1.2.3.4.5", "1.2\n", "v1.2", "1.2-", new string('1', 9) + "." + new string('-', 60) }.Select(AppIssueCatalog.IsValidVersion));
        Assert.False(AppIssueCatalog.IsValidVersion(null!));

        Assert.Equal([0, 1, -1, 1, -1], new[] { ("1.2", "1.2.0"), ("1.10", "1.9"), ("1.2-beta", "1.2"), ("1.2", "1.2-rc"), ("1.2-alpha+9", "1.2-beta+1") }
            .Select(pair => AppIssueCatalog.CompareVersions(pair.Item1, pair.Item2)));
    }
}
