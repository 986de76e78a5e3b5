using System.Net;
using TalteNor.Core.Announcements;

namespace TalteNor.Tests;

public sealed class AnnouncementTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "announce-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task Refresh_SelectsVisibleEntries_ThrottlesAndRemembersReads()
    {
        var mirrors = new Mirrors(_ => Reply(HttpStatusCode.OK, Feed("2026-05-31T00:00:00Z",
            Entry("old", published: "2026-04-01T00:00:00Z"),
            Entry("new", importance: "important"),
            Entry("mac", platform: "macos"),
            Entry("future-version", extra: "\"minimumVersion\":\"2.1\","),
            Entry("expired", extra: "\"expiresAt\":\"2026-05-31T23:59:59+08:00\","),
            Entry("pending", extra: "\"notBefore\":\"2026-06-02T00:00:00Z\","),
            Entry("plain-http", link: "http://example.com/n"))));
        using (var service = Service(mirrors))
        {
            var first = await service.RefreshAsync("zh-CN", new Version(2, 0, 5), CancellationToken.None);
            Assert.Equal(AnnouncementFetchStatus.Updated, first.Status);
            Assert.False(first.IsCached);
            Assert.Equal(["new", "old"], first.Items.Select(item => item.Id));
            Assert.Equal("new zh", first.Items[0].Title);
            Assert.Equal(AnnouncementImportance.Important, first.Items[0].Importance);
            Assert.Equal(new Uri("https://example.com/n"), first.Items[0].Link);
            Assert.All(first.Items, item => Assert.False(item.IsRead));
            Assert.Equal(2, mirrors.Calls);

            var throttled = await service.RefreshAsync("fr-FR", new Version(2, 0), CancellationToken.None);
            Assert.Equal(AnnouncementFetchStatus.Cached, throttled.Status);
            Assert.Equal("new en", throttled.Items[0].Title);
            Assert.Equal(2, mirrors.Calls);
            var forced = await service.RefreshAsync("zh-CN", new Version(2, 0), CancellationToken.None, force: true);
            Assert.Equal(AnnouncementFetchStatus.NotModified, forced.Status);
            Assert.Equal(4, mirrors.Calls);

            Assert.True(await service.MarkReadAsync("new", 1, CancellationToken.None));
            var cached = await service.GetCachedAsync("zh-CN", new Version(2, 0), CancellationToken.None);
            Assert.Equal([true, false], cached.Items.Select(item => item.IsRead));
        }
        using var again = Service(mirrors);
        var reopened = await again.RefreshAsync("zh-CN", new Version(2, 0), CancellationToken.None);
        Assert.Equal([true, false], reopened.Items.Select(item => item.IsRead));
    }

    [Fact]
    public async Task Refresh_BothMirrorsMissing_ClearsFeed()
    {
        var status = HttpStatusCode.OK;
        var mirrors = new Mirrors(_ => Reply(status, Feed("2026-05-31T00:00:00Z", Entry("a"))));
        using var service = Service(mirrors);
        Assert.Single((await service.RefreshAsync("en", new Version(2, 0), CancellationToken.None)).Items);
        status = HttpStatusCode.NotFound;
        var cleared = await service.RefreshAsync("en", new Version(2, 0), CancellationToken.None, force: true);
        Assert.Equal(AnnouncementFetchStatus.Updated, cleared.Status);
        Assert.Empty(cleared.Items);
        Assert.Empty((await service.GetCachedAsync("en", new Version(2, 0), CancellationToken.None)).Items);
    }

    [Theory]
    [InlineData("disagree")]
    [InlineData("future")]
    [InlineData("garbage")]
    [InlineData("unknown-field")]
    [InlineData("missing-and-error")]
    [InlineData("untrusted-redirect")]
    public async Task Refresh_UntrustworthyMirrors_AreUnavailable(string fault)
    {
        var good = Feed("2026-05-31T00:00:00Z", Entry("a"));
        var mirrors = new Mirrors(request =>
        {
            bool gitee = request.RequestUri!.Host == "gitee.com";
            return fault switch
            {
                "disagree" => Reply(HttpStatusCode.OK, gitee ? good : Feed("2026-05-31T00:00:00Z", Entry("b"))),
                "future" => Reply(HttpStatusCode.OK, Feed("2026-06-01T00:06:00Z", Entry("a"))),
                "garbage" => Reply(HttpStatusCode.OK, gitee ? "{\"sequence\":" : "<html>"),
                "unknown-field" => Reply(HttpStatusCode.OK, good.Replace("\"entries\"", "\"extra\":1,\"entries\"")),
                "missing-and-error" => Reply(gitee ? HttpStatusCode.NotFound : HttpStatusCode.Forbidden, ""),
                _ => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://example.com/feed.json"),
                    Content = new StringContent(good)
                }
            };
        });
        using var service = Service(mirrors);
        var snapshot = await service.RefreshAsync("en", new Version(2, 0), CancellationToken.None);
        Assert.Equal(AnnouncementFetchStatus.Unavailable, snapshot.Status);
        Assert.Empty(snapshot.Items);
    }

    [Fact]
    public async Task Store_MigratesSchemaOneReadKeys()
    {
        Directory.CreateDirectory(_directory);
        var statePath = Path.Combine(_directory, "state.json");
        File.WriteAllText(statePath,
            "{\"schemaVersion\":1,\"read\":{\"windows:a:1\":\"2026-05-01T00:00:00+00:00\"}}");
        var mirrors = new Mirrors(_ => Reply(HttpStatusCode.OK, Feed("2026-05-31T00:00:00Z", Entry("a"), Entry("b"))));
        using var service = Service(mirrors);
        var snapshot = await service.RefreshAsync("en", new Version(2, 0), CancellationToken.None);
        Assert.Equal(["a:True", "b:False"], snapshot.Items.OrderBy(item => item.Id).Select(item => $"{item.Id}:{item.IsRead}"));
        var state = File.ReadAllText(statePath);
        Assert.Contains("\"schemaVersion\":2", state);
        Assert.DoesNotContain("windows:a:1", state);
    }

    [Theory]
    [InlineData("见 https://example.com/a_(b)). 完", "见 |https://example.com/a_(b)|). 完")]
    [InlineData("链接：https://example.com/x?q=1!，谢谢", "链接：|https://example.com/x?q=1|!，谢谢")]
    [InlineData("(see https://example.com/p)", "(see |https://example.com/p|)")]
    [InlineData("http://example.com/a and https://u:p@example.com/b", "http://example.com/a and https://u:p@example.com/b")]
    public void TextLinks_KeepSafeLinksAndTrimPunctuation(string text, string expected)
    {
        var segments = AnnouncementTextLinks.Parse(text);
        Assert.Equal(expected, string.Join("|", segments.Select(segment => segment.Text)));
        Assert.Equal(text, string.Concat(segments.Select(segment => segment.Text)));
        Assert.All(segments, segment => Assert.Equal(segment.Link is null ? null : segment.Text, segment.Link?.OriginalString));
    }

    private AnnouncementService Service(Mirrors mirrors) => new(
        new AnnouncementStore(_directory), new HttpClient(mirrors), AnnouncementPlatform.Windows,
        new Version(2, 0), () => Now);

    private static string Feed(string generatedAt, params string[] entries) =>
        $$"""{"sequence":1,"generatedAt":"{{generatedAt}}","entries":[{{string.Join(",", entries)}}]}""";

    private static string Entry(
        string id, string platform = "windows", string importance = "normal",
        string published = "2026-05-01T00:00:00Z", string extra = "", string link = "https://example.com/n") =>
        $$"""
        {"id":"{{id}}","revision":1,"platform":"{{platform}}","importance":"{{importance}}",
         "publishedAt":"{{published}}","link":"{{link}}",{{extra}}
         "translations":{"en":{"title":"{{id}} en","body":"b","linkText":"more"},
                         "zh":{"title":"{{id}} zh","body":"b","linkText":"更多"} } }
        """;

    private static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body) };

    private sealed class Mirrors(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        private int _calls;
        public int Calls => _calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref _calls);
            var response = answer(request);
            response.RequestMessage ??= request;
            return Task.FromResult(response);
        }
    }
}
