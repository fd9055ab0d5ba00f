/*
 * Records opt-in usage events and posts them in batches to a relay endpoint read from assembly
 * metadata. Consent is a client ID saved to a file in the data directory, and while it exists
 * events are recorded. Each Record call starts a Session if none exists, and that Session's
 * bounded channel feeds a background Send loop. Stop cancels that loop and drops the session, so
 * the next event starts a fresh one. Session tracks foreground time so each event carries the
 * engagement gathered since the previous event.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using LANTANIA.Reader.Analytics;
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Desktop;

internal sealed class WindowsAnalytics
{
    private static readonly string AppVersion = typeof(WindowsAnalytics).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Redirects and cookies are off and requests time out after eight seconds; the internal
    /// constructor accepts another client in its place.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(8) };

    private readonly HttpClient http;
    private readonly Uri? endpoint;
    private readonly string consentPath;
    private Session? session;
    private string? clientId, screen;
    private bool foreground;

    public WindowsAnalytics(string dataDirectory) : this(dataDirectory, RelayEndpoint(), Http) { }

    internal WindowsAnalytics(string dataDirectory, Uri? endpoint, HttpClient http)
    {
        this.endpoint = endpoint;
        this.http = http;
        consentPath = Path.Combine(dataDirectory, "analytics-client");
        try
        {
            // Twenty-one bytes fits the longest ID made in ChangeConsent: two ten-digit numbers
            // and a dot. Larger or malformed files, or IO errors, leave consent off.
            if (File.Exists(consentPath) && new FileInfo(consentPath).Length <= 21)
            {
                var candidate = File.ReadAllText(consentPath);
                if (WindowsAnalyticsProtocol.IsClientId(candidate)) clientId = candidate;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public bool Available => endpoint != null;
    public bool Consented => clientId != null;

    private static Uri? RelayEndpoint()
    {
        // The link is kept only if it is HTTPS on the default port, on the origin host or one of
        // its subdomains, with the protocol path and no query or fragment. Otherwise the result is
        // null, so Available is false and Record does nothing.
        return Wire.WebLink(typeof(WindowsAnalytics).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "WyWindowsAnalyticsRelay")?.Value, out var link) && link.Scheme == Uri.UriSchemeHttps && link.IsDefaultPort && (link.Host == Wire.Origin.Host || link.Host.EndsWith("." + Wire.Origin.Host, StringComparison.Ordinal)) && link.AbsolutePath == WindowsAnalyticsProtocol.Path && link.Query.Length == 0 && link.Fragment.Length == 0 ? link : null;
    }

    public bool ChangeConsent(bool enabled)
    {
        try
        {
            if (enabled)
            {
                if (endpoint == null) return false;
                // An existing ID is kept rather than replaced.
                if (clientId != null) return true;
                // Yields two random positive integers joined by a dot, for example "12345.67890".
                var id = FormattableString.Invariant($"{RandomNumberGenerator.GetInt32(1, int.MaxValue)}.{RandomNumberGenerator.GetInt32(1, int.MaxValue)}");
                Wire.WriteAtomic(consentPath, System.Text.Encoding.UTF8.GetBytes(id));
                clientId = id;
            }
            else
            {
                // Stopping first ends the sender before consent is cleared; clientId is cleared
                // even if the delete then fails and false is returned.
                Stop();
                clientId = null;
                File.Delete(consentPath);
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    public void Foreground(bool active)
    {
        // Kept so a session created later starts with the current foreground state.
        foreground = active;
        session?.SetForeground(active);
    }

    public void AppOpened() => Record("desktop_app_open", ("app_version", AppVersion));

    public void Screen(string name)
    {
        // The screen is stored only once its event is queued, so a refused view is tried again on
        // the next call with the same name.
        if (screen != name && Record("desktop_screen_view", ("screen_name", name))) screen = name;
    }

    public void ArticleOpened(Article article)
    {
        var entry = article.Entry;
        // Only blog and journal entries whose official URL path is exactly "/" followed by the
        // locale and the ID, with no query or fragment, are reported.
        if ((entry.Section is not "blog" and not "journal") || !Wire.Official(entry.Url, out var url) || url.AbsolutePath != "/" + entry.Locale + entry.Id || url.Query.Length != 0 || url.Fragment.Length != 0) return;
        var contentId = ReaderClient.ContentId(entry);
        if (WindowsAnalyticsProtocol.IsContentId(contentId)) Record("article_open", ("content_id", contentId), ("content_language", entry.Locale));
    }

    public void Stop()
    {
        // Cancelling stops a post in progress, and completing the writer ends the reader loop.
        // Clearing screen lets the next view be recorded again.
        session?.Cancellation.Cancel();
        session?.Queue.Writer.TryComplete();
        session = null;
        screen = null;
    }

    private bool Record(string name, params (string Name, string Value)[] values)
    {
        if (endpoint is not { } relay || clientId is not { } id) return false;
        if (session == null)
        {
            // The session is copied to a local so the task keeps its own session after Stop clears
            // the field.
            session = new Session(foreground);
            var active = session;
            _ = Task.Run(() => Send(active, id, relay));
        }
        var (sessionId, engagement) = session.TakeEngagement();
        var parameters = new Dictionary<string, JsonElement> { ["session_id"] = JsonSerializer.SerializeToElement(sessionId), ["engagement_time_msec"] = JsonSerializer.SerializeToElement(engagement) };
        foreach (var (key, value) in values) parameters.Add(key, JsonSerializer.SerializeToElement(value));
        // TryWrite returns false when the 32-slot buffer is full or the writer is completed, and
        // the event is then dropped.
        return session.Queue.Writer.TryWrite(new WindowsAnalyticsEvent(name, parameters));
    }

    private async Task Send(Session active, string id, Uri relay)
    {
        var token = active.Cancellation.Token;
        try
        {
            await foreach (var first in active.Queue.Reader.ReadAllAsync(token))
            {
                token.ThrowIfCancellationRequested();
                var events = new List<WindowsAnalyticsEvent> { first };
                while (events.Count < WindowsAnalyticsProtocol.BatchLimit && active.Queue.Reader.TryRead(out var next)) events.Add(next);
                var batch = new WindowsAnalyticsBatch(Guid.NewGuid(), id, [.. events]);
                try { using var response = await http.PostAsJsonAsync(relay, batch, WindowsAnalyticsProtocol.Json, token); }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    private sealed class Session
    {
        private long id = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), lastEvent = Stopwatch.GetTimestamp();
        private long? foregroundSince;
        private TimeSpan engagement;

        public Session(bool foreground)
        {
            Cancellation = new();
            Queue = Channel.CreateBounded<WindowsAnalyticsEvent>(new BoundedChannelOptions(32) { SingleReader = true, SingleWriter = true });
            foregroundSince = foreground ? Stopwatch.GetTimestamp() : null;
        }

        public CancellationTokenSource Cancellation { get; }
        public Channel<WindowsAnalyticsEvent> Queue { get; }

        public void SetForeground(bool active)
        {
            var now = Stopwatch.GetTimestamp();
            // Time counts only from entering the foreground until this call.
            if (foregroundSince is { } started) engagement += Stopwatch.GetElapsedTime(started, now);
            foregroundSince = active ? now : null;
        }

        public (long Id, long Milliseconds) TakeEngagement()
        {
            var now = Stopwatch.GetTimestamp();
            // Calling again with the same state adds the current foreground stretch to the total
            // without changing the state.
            SetForeground(foregroundSince != null);
            // A gap of 30 minutes or more since the last event starts a new session ID and drops
            // the old engagement.
            if (Stopwatch.GetElapsedTime(lastEvent, now) >= TimeSpan.FromMinutes(30))
            {
                id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                engagement = TimeSpan.Zero;
            }
            // The result is kept between 1 and 1,800,000 ms, so 2.5 seconds reports 2500 and zero
            // reports 1.
            var value = Math.Clamp((long)engagement.TotalMilliseconds, 1, 1800000);
            engagement = TimeSpan.Zero;
            lastEvent = now;
            return (id, value);
        }
    }
}
