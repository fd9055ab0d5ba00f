/*
 * Runs WindowsAnalytics against an in-memory relay, a Server used as the HttpClient handler, and
 * checks every posted batch with the protocol's own ValidBatch. The tests show which events a
 * consenting reader sends, that nothing is recorded before consent or after it is withdrawn, that
 * an opened research article is not sent, and that consent is shared by instances on the same
 * folder. The last test lists the batches that ValidBatch refuses.
 */
using System.Text.Json;
using LANTANIA.Reader.Analytics;
using LANTANIA.Reader.Core;
using LANTANIA.Reader.Desktop;
using static LANTANIA.Reader.Analytics.WindowsAnalyticsProtocol;

namespace LANTANIA.Reader.Tests;

public class AnalyticsTests
{
    private static readonly Library Library = new("library.db");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// consent starts unset.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Server relay = new();

    private WindowsAnalytics Analytics() => new(folder, new Uri("https://publisher.example/api/analytics/windows"), new HttpClient(relay));

    /// <summary>
    /// Reads posted batches until count events have come, each judged as the relay judges it.
    /// </summary>
    private async Task<List<WindowsAnalyticsEvent>> Posted(int count)
    {
        var events = new List<WindowsAnalyticsEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // One batch may hold several events, so reading goes on until at least count have arrived;
        // the ten-second token ends a wait for posts that never come.
        while (events.Count < count)
        {
            var (path, body) = await relay.Posts.Reader.ReadAsync(timeout.Token);
            Assert.Equal(WindowsAnalyticsProtocol.Path, path);
            var batch = JsonSerializer.Deserialize<WindowsAnalyticsBatch>(body, Json);
            // Each batch is checked against the current time, because ValidBatch refuses sessions
            // too far ahead or too far in the past.
            Assert.True(ValidBatch(batch, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            events.AddRange(batch!.Events);
        }
        return events;
    }

    [Fact]
    public async Task PostsWhatAConsentingReaderDoes()
    {
        var analytics = Analytics();
        Assert.True(analytics.ChangeConsent(true));
        analytics.Foreground(true);
        analytics.AppOpened();
        analytics.Screen("blog");
        analytics.ArticleOpened(Library.Read(Library.Find("en:/blog/hello-world")!));
        // The asserted order shows that the Foreground call adds no event ahead of these three.
        var events = await Posted(3);
        Assert.Equal(["desktop_app_open", "desktop_screen_view", "article_open"], events.Select(e => e.Name));
        // The content id joins the section and the last id segment, the same form that
        // ReaderClient.ContentId gives.
        Assert.Equal(("blog:hello-world", "en"), (events[2].Params["content_id"].GetString(), events[2].Params["content_language"].GetString()));
        analytics.Stop();
    }

    [Fact]
    public async Task RecordsNothingWithoutConsentNorOutsideBlogAndJournal()
    {
        var analytics = Analytics();
        Assert.False(analytics.Consented);
        analytics.AppOpened();
        analytics.Screen("discover");
        Assert.True(analytics.ChangeConsent(true));
        // A fresh instance on the same folder sees the consent, so consent is stored in that
        // folder.
        Assert.True(Analytics().Consented);
        analytics.ArticleOpened(Library.Read(Library.Find("en:/research/reading-habits")!));
        analytics.Screen("research");
        // The first post holds the research screen alone: nothing before consent, no research article.
        var screen = Assert.Single(await Posted(1));
        Assert.Equal("research", screen.Params["screen_name"].GetString());

        Assert.True(analytics.ChangeConsent(false));
        Assert.False(Analytics().Consented);
        analytics.AppOpened();
        // Waits briefly, then checks that nothing was posted after consent was withdrawn.
        await Task.Delay(200);
        Assert.False(relay.Posts.Reader.TryRead(out _));
    }

    [Fact]
    public void ValidBatchRefusesWhatTheRelayMustNotTake()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static WindowsAnalyticsEvent Event(string name, params (string Key, object Value)[] values) => new(name, values.ToDictionary(v => v.Key, v => JsonSerializer.SerializeToElement(v.Value)));
        // A screen view carries session id, engagement time and screen name; these tests use a
        // Unix time in seconds as the session, which ValidBatch compares with now.
        WindowsAnalyticsEvent Screen(string name, long session) => Event("desktop_screen_view", ("session_id", session), ("engagement_time_msec", 1), ("screen_name", name));
        static WindowsAnalyticsBatch Batch(params WindowsAnalyticsEvent[] events) => new(Guid.NewGuid(), "12.34", events);

        // Exactly BatchLimit events are accepted, and one more is refused.
        Assert.True(ValidBatch(Batch([.. Enumerable.Repeat(Screen("books", now), BatchLimit)]), now));
        Assert.False(ValidBatch(Batch([.. Enumerable.Repeat(Screen("books", now), BatchLimit + 1)]), now));
        // Each refusal changes one thing: an event name the relay does not take, an app open
        // without a version, a session 301 seconds ahead, one eight days old, and an unknown
        // screen name.
        Assert.False(ValidBatch(Batch(Event("desktop_app_close", ("session_id", now), ("engagement_time_msec", 1), ("app_version", "0.1.2"))), now));
        Assert.False(ValidBatch(Batch(Event("desktop_app_open", ("session_id", now), ("engagement_time_msec", 1))), now));
        Assert.False(ValidBatch(Batch(Screen("books", now + 301)), now));
        Assert.False(ValidBatch(Batch(Screen("books", now - 8 * 24 * 3600)), now));
        Assert.False(ValidBatch(Batch(Screen("home", now)), now));
        // A posted body with a member the protocol does not name is not read at all.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<WindowsAnalyticsBatch>("""{"batch_id":"6f1c3b1e-3f7b-4a8e-9d55-2b8f0f7c1a10","client_id":"12.34","events":[],"extra":1}""", Json));
    }
}
